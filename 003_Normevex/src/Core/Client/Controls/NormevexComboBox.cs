/*
 * Combo box that opens its dropdown on any mouse press it receives and calls Focus on
 * UI.MainControl whenever the dropdown closes.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;

namespace Normevex.Core.Client.Controls
{
    public class NormevexComboBox : ComboBox
    {
        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
			base.OnPreviewMouseDown(e);

            this.IsDropDownOpen = true;
        }

		protected override void OnDropDownClosed(EventArgs e)
		{
			base.OnDropDownClosed(e);

			UI.MainControl.Focus();
		}
	}
}
