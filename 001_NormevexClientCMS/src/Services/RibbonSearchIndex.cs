namespace Normevex.Client.CMS.Services
{
	#region

	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Windows;
	using Core.Client;
	using Core.Client.ViewModels;
	using Core.Extensions;
	using Fluent;

	#endregion

	/// <summary>
	/// An index for the ribbon controls.
	/// </summary>
	public class RibbonSearchIndex : ISearchIndex
	{
		/// <summary>
		/// The search result name.
		/// </summary>
		public static readonly string SearchResultName = "SearchResult";

		/// <summary>
		/// The ribbon result name.
		/// </summary>
		public static readonly string RibbonResultName = "RibbonResult";

		/// <summary>
		/// The indexed results.
		/// </summary>
		private readonly List<SearchResult> indexedResults = new List<SearchResult>();

		/// <summary>
		/// Initializes a new instance of the <see cref="RibbonSearchIndex"/> class.
		/// </summary>
		public RibbonSearchIndex()
		{
			UI.AddApplicationCommandBinding(
				NormevexCommands.RegisterSearchElement,
				RegisterSearchElement);
		}

		/// <summary>
		/// Registers the search element.
		/// </summary>
		/// <param name="id">The id.</param>
		/// <param name="parameter">The parameter.</param>
		private void RegisterSearchElement(Guid id, object parameter)
		{
			var text = string.Empty;

			object item = null;

			var hasHeader = parameter as IHeaderedControl;
			if (hasHeader != null
				&& hasHeader.Header != null)
			{
				text = hasHeader.Header.ToString();
			}

			var hasQuickAccessControl = parameter as IQuickAccessItemProvider;
			if (hasQuickAccessControl != null)
			{
				// Quick access copies are indexed rather than the ribbon controls themselves, with
				// style removed so they stretch to fill the result row.
				var control = hasQuickAccessControl.CreateQuickAccessItem();
				control.Style = null;

				control.HorizontalAlignment = HorizontalAlignment.Stretch;

				item = control;
			}

			if (item is ToggleButton)
			{
				(item as ToggleButton).Size = RibbonControlSize.Middle;
			}

			SearchResult result = null;
			// Buttons are stored as a command and parameter; every other control is kept as the
			// element itself.
			if (item is Button)
			{
				var btn = item as Button;

				result = new SearchResult
					 {
						 NameId = RibbonSearchIndex.SearchResultName,
						 Text = text,
						 Command = btn.Command,
						 Parameter = btn.CommandParameter,
						 Icon = btn.Icon.Coalesce(b => b.ToString(), "")
					 };
			}
			else
			{
				result = new SearchResult
							 {
								 NameId = RibbonSearchIndex.RibbonResultName,
								 Text = text,
								 Parameter = item
							 };
			}

			indexedResults.Add(result);
		}

		/// <summary>
		/// Searches for the specified data.
		/// </summary>
		/// <param name="text">The text.</param>
		/// <returns>An IEnumerable of <see cref="SearchResult"/>. Never null.</returns>
		public IEnumerable<SearchResult> Find(string text)
		{
			var found = new List<SearchResult>();
			if (text.IsNotNullOrEmpty())
			{
				var lower = text.ToLower();
				// Matching is a case-insensitive substring test; an empty or null query returns an
				// empty list.
				found.AddRange(indexedResults.Where(r => r.Text.ToLower().Contains(lower)));
			}

			return found;
		}
	}
}
