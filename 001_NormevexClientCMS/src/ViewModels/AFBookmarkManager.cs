using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Interfaces;
using OSIsoft.AF;
using OSIsoft.AF.Asset;
using Setpoint.Core.Domain.CMS;

namespace Normevex.Client.CMS.ViewModels
{
	/// <summary>
	/// Bookmarks over AF. A quick view URL has the form
	/// cms://&lt;server&gt;/&lt;dbname&gt;/&lt;assetpath&gt;?QuickView=&lt;base64url user&gt;&amp;StartTime=*-1h&amp;EndTime=*;
	/// its parts are passed on as start-up arguments that begin with the AfUrl…Parameter prefixes.
	/// The bookmarks are kept in the AF database: one element per bookmark under the "Bookmarks"
	/// element, named by its bookmark id, whose "Records" attribute holds the bookmark's records.
	/// </summary>
	public class AFBookmarkManager : IBookmarkManager, IBookmarkManagerEvents
	{
		public const string BookmarksElementName = "Bookmarks";
		public const string RecordsAttributeName = "Records";

		private readonly IAFProvider provider;
		private readonly ITimeService plotTime;

		public AFBookmarkManager(IAFProvider provider, ITimeService plotTime)
		{
			this.provider = provider;
			this.plotTime = plotTime;
		}

		#region Url parameters

		public const string UrlParameterQuickView = "QuickView";
		public const string UrlParameterStartTime = "StartTime";
		public const string UrlParameterEndTime = "EndTime";

		public const string AfUrlServerParameter = "Server=";
		public const string AfUrlDatabaseParameter = "Database=";
		public const string AfUrlAssetPathParameter = "AssetPath=";
		public const string AfUrlQuickViewParameter = UrlParameterQuickView + "=";
		public const string AfUrlStartTimeParameter = UrlParameterStartTime + "=";
		public const string AfUrlEndTimeParameter = UrlParameterEndTime + "=";

		#endregion

		/// <summary>
		/// Decodes base64url text ('-' and '_' for '+' and '/', padding left off) to a UTF-8
		/// string.
		/// </summary>
		public static string Base64UrlDecode(string encoded)
		{
			var base64 = encoded.Replace('-', '+').Replace('_', '/');
			base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
			return Encoding.UTF8.GetString(Convert.FromBase64String(base64));
		}

		#region IBookmarkManagerEvents

		public event Action<IList<Location>> UpdatedEvent;

		public event Action<IList<Location>> LocationSelectionChangedEvent;

		public void Updated(IList<Location> updatedBookmarks)
		{
			UpdatedEvent?.Invoke(updatedBookmarks);
		}

		public void RegisterEvents(IService serviceEvents)
		{
		}

		public void HeartBeat()
		{
		}

		#endregion

		#region IBookmarkManager

		public string CreateBookmark(Location assetLoc, string bookmarkName)
		{
			var time = plotTime.GetTime(CacheId.Empty);
			CreateBookmark(new Bookmark(assetLoc).Create(bookmarkName, Location.BuildDefaultLocationArguments(time.Item2.Start, time.Item2.End, time.Item1)));
			return bookmarkName;
		}

		public void CreateBookmark(IList<Record> bookmarkRecords)
		{
			var bookmark = bookmarkRecords.OfType<Location>().First(loc => loc.IsBookmarkLocation);
			var root = Root(true);
			var element = root.Elements[bookmark.BookmarkId.ToString()] ?? root.Elements.Add(bookmark.BookmarkId.ToString());
			var attribute = element.Attributes[RecordsAttributeName] ?? element.Attributes.Add(RecordsAttributeName);
			attribute.SetValue(new AFValue(Convert.ToBase64String(((MemoryStream)bookmarkRecords.ToStream()).ToArray())));
			element.CheckIn();
			Updated(new List<Location> { bookmark });
		}

		public bool DeleteBookmark(Location bookmarkLoc, bool triggerUpdate = true)
		{
			var root = Root(false);
			if (root == null || !root.Elements.Remove(bookmarkLoc.BookmarkId.ToString()))
			{
				return false;
			}

			root.CheckIn();
			if (triggerUpdate)
			{
				Updated(new List<Location> { bookmarkLoc });
			}

			return true;
		}

		public IList<Location> GetBookmarks()
		{
			var root = Root(false);
			return root == null
				? new List<Location>()
				: root.Elements.Select(element => Records(element).OfType<Location>().First(loc => loc.IsBookmarkLocation)).ToList();
		}

		public IList<Location> GetBookmarks(bool isPublic)
		{
			return GetBookmarks().Where(loc => loc.IsPublicBookmark == isPublic).ToList();
		}

		public IList<Location> GetBookmarks(Location assetLoc)
		{
			return GetBookmarks().Where(loc => loc.AssetId == assetLoc.AssetId).ToList();
		}

		public IList<Record> GetBookmarkRecords(Location bookmarkLoc)
		{
			var element = Root(false)?.Elements[bookmarkLoc.BookmarkId.ToString()];
			return element == null ? new List<Record>() : Records(element);
		}

		public Location GetThisBookmark(Location bookmarkDefinition)
		{
			return GetBookmarks().FirstOrDefault(loc => loc.BookmarkId == bookmarkDefinition.BookmarkId);
		}

		public void RenameBookmark(Location bookmarkLoc, string newBookmarkName)
		{
			Change(bookmarkLoc, loc =>
			{
				loc.UserName = newBookmarkName;
				loc.NewBookmarkName = newBookmarkName;
			});
		}

		public void PublishBookmark(Location bookmarkLoc)
		{
			Change(bookmarkLoc, loc => loc.IsPublicBookmark = true);
		}

		/// <summary>
		/// Puts the plots saved with the bookmark into the application store.
		/// </summary>
		public void ProcessBookmark(Location previousContext, Location bookmarkLoc)
		{
			var records = GetBookmarkRecords(bookmarkLoc);
			if (records.Any())
			{
				All.AllStores[Stores.Application].Transaction(records, new List<Record>(), new List<Record>());
			}
		}

		public bool CanPublishBookmarks() => Database != null;

		public bool CanCreateBookmarks() => Database != null;

		public bool CanDeleteBookmarks() => Database != null;

		public bool CanUpdateBookmarks() => Database != null;

		#endregion

		private AFDatabase Database => provider.GetServerAndDatabase()?.Item2 as AFDatabase;

		private AFElement Root(bool create)
		{
			var database = Database;
			var root = database?.Elements[BookmarksElementName];
			return root == null && create ? database.Elements.Add(BookmarksElementName) : root;
		}

		private static IList<Record> Records(AFElement element)
		{
			var text = element.Attributes[RecordsAttributeName]?.GetValue().Value as string;
			return string.IsNullOrEmpty(text) ? new List<Record>() : new MemoryStream(Convert.FromBase64String(text)).ToObjects<Record>();
		}

		/// <summary>
		/// Changes the bookmark location stored with the bookmark and saves its records again.
		/// </summary>
		private void Change(Location bookmarkLoc, Action<Location> change)
		{
			var records = GetBookmarkRecords(bookmarkLoc);
			var stored = records.OfType<Location>().FirstOrDefault(loc => loc.IsBookmarkLocation);
			if (stored == null)
			{
				return;
			}

			change(stored);
			change(bookmarkLoc);
			CreateBookmark(records);
		}
	}
}
