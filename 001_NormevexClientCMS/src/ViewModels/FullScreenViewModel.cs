/*
 * Puts one content control's data context into a full-screen view and restores the window
 * afterwards. ExecuteFullScreen saves the main window's state, maximizes the window and sets
 * Selected to the control's DataContext. ClearFullScreen restores the saved state. Both the
 * FullScreen command and the app-wide DisplayCommands.FullScreen binding call ExecuteFullScreen.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Client.Display;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Domain.CMS;

namespace Normevex.Client.CMS.ViewModels
{
	public class FullScreenViewModel : ViewModel
	{
		public ICommand FullScreen { get; set; }
		public ICommand ExitFullScreen { get; set; }

		public FullScreenViewModel()
		{
			FullScreen = new DelegateCommand<ContentControl>(
				canExecute: p => true,
				execute: ExecuteFullScreen);

			ExitFullScreen = new DelegateCommand<string>(
				canExecute: s => true,
				execute: s => ClearFullScreen());

			NameId = "FullScreen";

			UI.AddApplicationCommandBinding(DisplayCommands.FullScreen, (id, args) =>
			{
				// The binding's args must be the ContentControl whose DataContext is shown.
				ExecuteFullScreen(args as ContentControl);
			});
		}

		private WindowState window_state;

		private void ExecuteFullScreen(ContentControl state_control)
		{
			UI.Update(() =>
			{
				ClearSelected();

				// The current window state is kept in window_state so that ClearFullScreen can put
				// it back.
				window_state = (UI.MainControl as Window).WindowState;
				(UI.MainControl as Window).WindowState = WindowState.Maximized;

				Selected = state_control.DataContext;

				IsFullScreen = true;
			});
		}

		private void ClearFullScreen()
		{
			UI.Update(() =>
			{
				ClearSelected();

				(UI.MainControl as Window).WindowState = window_state;
				IsFullScreen = false;
			});
		}

		private void ClearSelected()
		{
			// Selected is cleared only when it already holds a value.
			if (Selected != null)
			{
				Selected = null;
			}
		}

		private bool is_full_screen;

		public bool IsFullScreen
		{
			get { return is_full_screen; }
			set { Set(ref is_full_screen, value, () => IsFullScreen); }
		}

		private object selected;

		public object Selected
		{
			get { return selected; }
			set { Set(ref selected, value, () => Selected); }
		}

		protected override void LoadData()
		{
		}

		protected override void ClearData()
		{
		}
	}
}
