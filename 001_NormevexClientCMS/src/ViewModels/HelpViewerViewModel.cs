namespace Normevex.Client.CMS.ViewModels
{
	using System;
	using System.Windows;
	using System.Windows.Documents;
	using System.Windows.Input;
	using System.Windows.Navigation;
	using System.Windows.Threading;
	using System.Windows.Xps.Packaging;
	using Core.Client;
	using Core.Extensions;
	using Core;
	using System.IO;
	using Client;
	using System.Collections.Generic;
	using Core.Client.Helpers;

	/// <summary>
	/// Class used to navigate the Fixed Documents.
	/// </summary>
	public class HelpViewerViewModel : ViewModel
	{
		#region private constants
		/// <summary>
		/// Link fragments are appended to this path to form the bookmark target inside the
		/// document.
		/// </summary>
		private const string TargetHeader = @"../FixedDoc.fdoc";
		#endregion
		#region Private Fields
		/// <summary>
		/// Fixed help document.
		/// </summary>
		private XpsDocument helpDocument;

		/// <summary>
		/// Old setup sequence. Re-used for Fixed Help Document.
		/// </summary>
		private FixedDocumentSequence sequence;

		/// <summary>
		/// Handling for the Fixed Document link request navigate event.
		/// </summary>
		private RequestNavigateEventHandler requestLinkHandler;

		/// <summary>
		/// Back linking stack used for implementing the back arrow.
		/// </summary>
		private Stack<XPSBookmark> backStack;

		/// <summary>
		/// Forward linking stack used for implementing the forward arrow.
		/// </summary>
		private Stack<XPSBookmark> forwardStack;

		/// <summary>
		/// The current bookmark
		/// </summary>
		private XPSBookmark currentBookmark;

		/// <summary>
		/// The previous bookmark
		/// </summary>
		private XPSBookmark previousBookmark;
		#endregion Private Fields

		#region Public Properties

		/// <summary>
		/// Gets or sets the PreviousLink.
		/// This is used to execute the command to drive to the previous link in help.
		/// </summary>
		/// <value>
		/// The previous link click.
		/// </value>
		public ICommand PreviousLink { get; set; }

		/// <summary>
		/// Gets or sets the NextLink.
		/// This is used to execute the command to drive to the next link in help.
		/// </summary>
		/// <value>
		/// The previous link click.
		/// </value>
		public ICommand NextLink { get; set; }
		/// <summary>
		/// The helpFileLocation
		/// </summary>
		private string helpFileLocation = string.Empty;

		/// <summary>
		/// Initializes a new instance of the <see cref="HelpViewerViewModel"/> class.
		/// </summary>
		/// <param name="nameId">The name id.</param>
		/// <param name="helpFileLocation">The help location.</param>
		public HelpViewerViewModel(string nameId, string helpFileLocation)
		{
			NameId = nameId;
			this.helpFileLocation = helpFileLocation;
			requestLinkHandler = new RequestNavigateEventHandler(NavigateToLink);
			backStack = new Stack<XPSBookmark>();
			forwardStack = new Stack<XPSBookmark>();

			PreviousLink = new DelegateCommand<string>(yo => IsPreviousEnabled, yo=> NavigateToPreviousLink());
			NextLink = new DelegateCommand<string>(yo => IsNextEnabled, yo => NavigateToNextLink());
		}

		/// <summary>
		/// Gets the help file location.
		/// </summary>
		public string HelpFileLocation
		{
			get { return helpFileLocation; }
		}

		/// <summary>
		/// Gets the help document.
		/// </summary>
		public IDocumentPaginatorSource HelpDocument
		{
			get { return sequence; }
		}

		/// <summary>
		/// Loads the data.
		/// </summary>
		protected override void LoadData()
		{
			try
			{
				// Fixed help viewer setup
				helpDocument = new XpsDocument(helpFileLocation, FileAccess.Read);
				sequence = helpDocument.GetFixedDocumentSequence();
				Notify("HelpDocument");

				// link navigation (fixed help viewer)
				sequence.AddHandler(Hyperlink.RequestNavigateEvent, requestLinkHandler);

				// History is cleared on each load, since bookmarks from an earlier document do not
				// apply.
				backStack.Clear();
				forwardStack.Clear();
			}
			catch (FileNotFoundException fnfx)
			{
				fnfx.Log("Yo help did not load");
			}
		}

		/// <summary>
		/// Navigates to link if possible.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="RequestNavigateEventArgs"/> instance containing the event data.</param>
		private void NavigateToLink(object sender, RequestNavigateEventArgs e)
		{
			if (HelpDocument.IsNotNull())
			{
				var bookmark = new XPSBookmark
							   {
								   Name = e.Uri.Fragment.TrimStart('#'),
								   Target = TargetHeader + e.Uri.Fragment
							   };

				Log.AtDebug("Navigating to link " + bookmark.Name);
				if (NavigateToBookmarkElement(bookmark, false))
				{
					// The page left behind goes on the back stack, and following a new link
					// empties forward history.
					if (previousBookmark != null)
					{
						backStack.Push(previousBookmark);
					}

					forwardStack.Clear();

					UI.Update(new Action(() =>
						{
							CommandManager.InvalidateRequerySuggested();
						}), "", DispatcherPriority.Normal);
				}
			}

			// The event is always marked handled so the link is never opened outside the viewer,
			// even when navigation fails.
			e.Handled = true;
		}

		/// <summary>
		/// Navigates to bookmark element.
		/// </summary>
		/// <param name="bookmark">The bookmark.</param>
		/// <param name="reset_bookmark_stacks">if set to <c>true</c> the back and forward history is cleared.</param>
		/// <returns>Returns whether navigating to the bookmark was successful or not.</returns>
		public bool NavigateToBookmarkElement(XPSBookmark bookmark, bool reset_bookmark_stacks)
		{
			var isSuccessful = false;

			if (bookmark.IsNotNull())
			{
				var sequence = HelpDocument as FixedDocumentSequence;
				isSuccessful = bookmark.GotoBookmarkElement(sequence);

				if (isSuccessful)
				{
					if (reset_bookmark_stacks)
					{
						previousBookmark = null;
						backStack.Clear();
						forwardStack.Clear();
					}
					else
					{
						// The page being left is kept so callers can push it onto the opposite
						// history stack.
						previousBookmark = currentBookmark;
					}

					currentBookmark = bookmark;
				}
			}
			return isSuccessful;
		}

		/// <summary>
		/// Clears the data.
		/// </summary>
		protected override void ClearData()
		{
			if (helpDocument.IsNotNull())
			{
				// The handler is detached before closing so the closed document holds no reference
				// to this view model.
				sequence.RemoveHandler(Hyperlink.RequestNavigateEvent, requestLinkHandler);
				helpDocument.Close();
			}
		}

		private bool isViewerVisible;

		/// <summary>
		/// Gets or sets a value indicating whether this instance is viewer visible.
		/// </summary>
		/// <value>
		///   <c>true</c> if this instance is viewer visible; otherwise, <c>false</c>.
		/// </value>
		public bool IsViewerVisible
		{
			get { return isViewerVisible; }
			set { Set(ref isViewerVisible, value, () => IsViewerVisible); } 
		}

		/// <summary>
		/// Navigates to previous link.
		/// </summary>
		private void NavigateToPreviousLink()
		{
			if (backStack.Count > 0)
			{
				var bookmark = backStack.Pop();
				if (NavigateToBookmarkElement(bookmark, false))
				{
					// The page left is pushed forward only after navigation succeeds; a failed
					// jump drops the popped entry.
					forwardStack.Push(previousBookmark);
				}
			}

			// Command states are requeried so the back and forward buttons reflect the new stack
			// sizes.
			UI.Update(new Action(() =>
				{
					CommandManager.InvalidateRequerySuggested();
				}), "", DispatcherPriority.Normal);
		}

		/// <summary>
		/// Navigates to next link.
		/// </summary>
		private void NavigateToNextLink()
		{
			if (forwardStack.Count > 0)
			{
				var bookmark = forwardStack.Pop();
				if (NavigateToBookmarkElement(bookmark, false))
				{
					backStack.Push(previousBookmark);
				}
			}

			UI.Update(new Action(() =>
				{
					CommandManager.InvalidateRequerySuggested();
				}), "", DispatcherPriority.Normal);
		}

		/// <summary>
		/// Gets a value indicating whether the previous get is enabled
		/// </summary>
		/// <value>
		///   <c>true</c> if this instance is enabled; otherwise, <c>false</c>.
		/// </value>
		public bool IsPreviousEnabled { get { return backStack.Count > 0; } set { } }

		/// <summary>
		/// Gets a value indicating whether this instance is next enabled.
		/// </summary>
		/// <value>
		///   <c>true</c> if this instance is next enabled; otherwise, <c>false</c>.
		/// </value>
		public bool IsNextEnabled { get { return forwardStack.Count > 0; } set { } }
		#endregion Public Properties
	}
}
