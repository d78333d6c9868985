namespace Normevex.Client.ViewModels
{
	#region

	using System;
	using Core.Client;
	using Core.Extensions;
	using CMS.Services;

	#endregion

	/// <summary>
	/// Class to help view and use command line arguments and navigation.
	/// </summary>
	/// <seealso cref="Core.Client.ViewModel" />
	public class ArgumentNavigationViewModel : ViewModel
	{
		/// <summary>
		/// The navigator.
		/// </summary>
		private IApplicationNavigator navigator;

		/// <summary>
		/// The bookmark path
		/// </summary>
		private string bookmarkPath = "bookmarkPath".Translate();

		/// <summary>
		/// Gets or sets the bookmark path.
		/// </summary>
		/// <value>The bookmark path.</value>
		public string BookmarkPath
		{
			get { return bookmarkPath; }
			set { Set(ref bookmarkPath, value, () => BookmarkPath); }
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ArgumentNavigationViewModel"/> class.
		/// </summary>
		/// <param name="navigator">The navigator.</param>
		public ArgumentNavigationViewModel(ApplicationNavigator navigator)
		{
			this.navigator = navigator;
		}

		/// <summary>
		/// Navigates the user to a specified view and displays all teh resources associated with it.
		/// </summary>
		/// <returns>true if item found and navigation was successful.</returns>
		public bool Navigate()
		{
			var args = ParseArguments(bookmarkPath);
			return navigator.NavigateToStartupArgs(args);
		}

		/// <summary>
		/// Parses the arguments.
		/// </summary>
		/// <param name="path">The path.</param>
		/// <returns>An array of strings.</returns>
		private static string[] ParseArguments(string path)
		{
			// Spaces outside double quotes become separators; quote characters stay in the
			// arguments, and adjacent spaces give empty entries.
			var items = path.ToCharArray();

			var isQuoted = false;
			for (var index = 0; index < items.Length; index++)
			{
				if (items[index] == '"')
				{
					isQuoted = !isQuoted;
				}

				if (!isQuoted && items[index] == ' ')
				{
					items[index] = '\n';
				}
			}

			return new string(items).Split('\n');
		}

		/// <summary>
		/// Implementation of the load data method.
		/// </summary>
		protected override void LoadData()
		{
		}

		/// <summary>
		/// Implementation of the clear data method.
		/// </summary>
		protected override void ClearData()
		{
		}

	}
}
