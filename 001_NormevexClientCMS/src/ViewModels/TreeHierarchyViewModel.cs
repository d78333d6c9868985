/*
 * Builds a check-box tree of the locations that belong to the connected database and keeps the
 * attribute and quick-view lists for the selected node. When the base view model has loaded its
 * items, OnItemsLoaded filters them by database and wraps each one in a TreeLocation. LoadTree
 * then picks the database root, and BuildHierarchy nests nodes under it by ParentId. Events from
 * the stores, the provider and the bookmarks reload the attributes, call Restart when the database
 * changes, or sync the check states by name. Selection changes are batched: nodes flag
 * WrappedLocationNeedUpdate, and InvokeUpdateManyOneTime raises LocationSelectionsChanged once
 * with all flagged nodes, clearing their flags first.
 */
namespace Normevex.Client.CMS.ViewModels
{
	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.Linq;
	using System.Threading.Tasks;

	using Normevex.Core;
	using Normevex.Core.Client;
	using Normevex.Core.Domain;
	using Normevex.Core.Domain.CMS;
	using Normevex.Core.Extensions;
	using Normevex.Core.Interfaces;
	using Normevex.Core.Model;
	using Normevex.CoreDisplay.Interfaces;
	using Normevex.CoreDisplay.ViewModels;

	using Application = Normevex.Core.Client.UI;
	using CoreGuid = Normevex.Core.Model.Guid<Normevex.Core.Interfaces.IAsset>;

	public class TreeHierarchyViewModel : ViewModel<Location>
	{
		/// <summary>
		/// Store whose Updated and Added events drive UpdateContext; SetNewLocation empties it and
		/// writes a single cloned location.
		/// </summary>
		private readonly IStore editStore;

		private readonly IStore preferenceStore;

		private readonly IProvider provider;

		private readonly IProviderEvents providerEvents;

		private readonly IBookmarkManager bookmarkManager;

		private readonly AssetAttributesViewModel attributesViewModel;

		/// <summary>
		/// Flat list of every node built by the last load, with Property locations excluded. It is
		/// null until the first load, which is why the event handlers reach it through ?.
		/// </summary>
		private List<TreeLocation> allTreeItems;

		private ManualObservableCollection<AssetAttribute> attributes = new ManualObservableCollection<AssetAttribute>();

		private ManualObservableCollection<AssetAttribute> quickViews = new ManualObservableCollection<AssetAttribute>();

		private TreeLocation selectedItem;

		private ObservableCollection<TreeLocation> assetsTree;

		/// <summary>
		/// Raised with the list of flagged TreeLocations as the sender, not this view model.
		/// </summary>
		public event EventHandler LocationSelectionsChanged;

		public ParameterlessDelegateCommand ExpandAllCommand { get; }

		public ParameterlessDelegateCommand CollapseAllCommand { get; }

		public ParameterlessDelegateCommand ExpandToSelectedCommand { get; }

		public ParameterlessDelegateCommand ToggleSelectionCommand { get; }

		/// <summary>
		/// Root database node of the current tree; it is null before a load and after
		/// InitializeTreeView.
		/// </summary>
		public TreeLocation Context { get; set; }

		public bool UseDebug { get; set; }

		public string ConnectedDatabase { get; set; }

		/// <summary>
		/// Each assignment clears both lists and reloads them for the new node. Assigning null only
		/// clears them, because LoadAttributes returns early on null.
		/// </summary>
		public TreeLocation SelectedItem
		{
			get { return this.selectedItem; }

			set
			{
				this.selectedItem = value;
				this.Attributes.Clear();
				this.QuickViews.Clear();
				this.LoadAttributes(value);
			}
		}

		public ManualObservableCollection<AssetAttribute> Attributes
		{
			get { return this.attributes; }

			set { this.Set(ref this.attributes, value); }
		}

		public ManualObservableCollection<AssetAttribute> QuickViews
		{
			get { return this.quickViews; }
			set { this.Set(ref this.quickViews, value); }
		}

		public ObservableCollection<TreeLocation> AssetsTree
		{
			get
			{
				return this.assetsTree;
			}
			set
			{
				this.assetsTree = value;
				this.Change(nameof(this.AssetsTree));
			}
		}

		public List<Location> LocationItems { get; private set; }

		/// <summary>
		/// locStore goes only to the base class. The bookmark manager is tested for
		/// IBookmarkManagerEvents separately from bookmarkServiceEvents, so selection changes and
		/// list updates can come from different objects.
		/// </summary>
		public TreeHierarchyViewModel(
			IStore editStore,
			IStore locStore,
			IStore preferenceStore,
			AssetAttributesViewModel attributesViewModel,
			string nameId,
			IProvider provider,
			IProviderEvents providerEvents,
			IBookmarkManager bookmarkService,
			IBookmarkManagerEvents bookmarkServiceEvents)
			: base(nameId, locStore, false, false, null, (_, __) => true)
		{
			this.editStore = editStore;
			this.provider = provider;
			this.providerEvents = providerEvents;

			this.editStore.Updated += this.UpdateContext;
			this.editStore.Added += this.UpdateContext;

			this.preferenceStore = preferenceStore;
			this.preferenceStore.Updated += this.ReloadOnUpdate;

			this.bookmarkManager = bookmarkService;
			if (this.bookmarkManager is IBookmarkManagerEvents bookmarkEvents)
			{
				bookmarkEvents.LocationSelectionChangedEvent += this.OnBookmarkSelectionChangedEvent;
			}

			if (bookmarkServiceEvents != null)
			{
				bookmarkServiceEvents.UpdatedEvent += this.BookmarkServiceEvents_UpdatedEvent;
			}

			this.attributesViewModel = attributesViewModel;

			providerEvents.DatabaseInitializedEvent += this.ProviderEvents_DatabaseInitializedEvent;
			this.EnableEditsAndUpdates = true;
			this.EnableDeletes = true;
			this.EnableAdds = true;

			this.ExpandAllCommand = new ParameterlessDelegateCommand(
			() =>
			{
				this.AssetsTree.Each(ExpandChildren);
			});

			this.CollapseAllCommand = new ParameterlessDelegateCommand(
			() =>
			{
				this.AssetsTree.Each(CollapseChildren);
			});

			this.ExpandToSelectedCommand = new ParameterlessDelegateCommand(
			() =>
			{
				this.AssetsTree.Each(l => { ExpandToSelected(l); });
			});

			this.ToggleSelectionCommand = new ParameterlessDelegateCommand(this.ExecuteToggleSelectionCommand);

			// Only an IAFProvider raises attribute updates; each one reloads the selected node's
			// attributes.
			if (this.provider is IAFProvider iaf)
			{
				iaf.AttributeUpdatedEvent += this.AFProviderOnAttributeUpdatedEvent;
			}
		}

		/// <summary>
		/// Each location is matched to the first node with the same Name, and names with no node
		/// are skipped. One batched notification follows the whole loop.
		/// </summary>
		private void OnBookmarkSelectionChangedEvent(IList<Location> selectedLocations)
		{
			foreach (var selectedLocation in selectedLocations)
			{
				var c = this.allTreeItems?.FirstOrDefault(x => x.Name == selectedLocation.Name);
				c?.SetTreeSelection(true);
			}

			this.InvokeUpdateManyOneTime();
		}

		private void AFProviderOnAttributeUpdatedEvent(global::System.Guid obj)
		{
			this.ReloadOnUpdate(null);
		}

		/// <summary>
		/// Shared by preference-store updates and AF attribute updates; the record argument is
		/// never read.
		/// </summary>
		private void ReloadOnUpdate(IEnumerable<Record> obj)
		{
			if (this.SelectedItem == null)
			{
				return;
			}

			this.Attributes.Clear();
			this.QuickViews.Clear();

			this.LoadAttributes(this.SelectedItem);
		}

		private void ProviderEvents_DatabaseInitializedEvent()
		{
			this.InitializeTreeView();
		}

		/// <summary>
		/// With Context null, the next Database record that UpdateContext sees sets
		/// ConnectedDatabase and restarts.
		/// </summary>
		private void InitializeTreeView()
		{
			this.Context = null;
			this.ConnectedDatabase = string.Empty;
			this.Restart();
		}

		/// <summary>
		/// The root is the first Database node whose Database equals ConnectedDatabase, and only it
		/// goes into the returned collection. If there is no root, or an exception is logged, the
		/// collection is empty. Setting SelectedItem here loads the root's attributes before its
		/// children are attached.
		/// </summary>
		private ObservableCollection<TreeLocation> LoadTree(List<TreeLocation> newItems)
		{
			var RootTree = new ObservableCollection<TreeLocation>();

			try
			{
				Log.AtInfo($"Build tree hierarchy with amount of tree locations: {newItems.Count}");
				var root = newItems.FirstOrDefault(loc => loc.AssetType == NormevexAFElementType.Database && loc.Database == this.ConnectedDatabase);

				if (newItems.Count(x => x.AssetType == NormevexAFElementType.Database) > 1)
				{
					Log.AtWarning("More root locations exist in store.");
				}

				if (root != null)
				{
					this.Context = root;
					this.SelectedItem = this.Context;
					BuildHierarchy(root, newItems);
					RootTree.Add(root);
				}
			}
			catch (Exception e)
			{
				e.Log("Failed to get ancestry from location");
			}

			return RootTree;
		}

		private void UpdateSelection()
		{
			// Re-applies each Channel and Measurement node's own IsSelected through
			// SetTreeSelection, so the check marks match the loaded data.
			var selections = this.allTreeItems.Where(x => x.AssetType == NormevexAFElementType.Channel || x.AssetType == NormevexAFElementType.Measurement).ToList();

			foreach (var selection in selections)
			{
				selection.SetTreeSelection(selection.IsSelected);
			}

			// Equipment nodes with the compressor map template get the same treatment.
			var compressors = this.allTreeItems.Where(x => x.AssetType == NormevexAFElementType.Equipment && x.Template == TreeLocation.TTACompressorMapTemplate).ToList();

			foreach (var comp in compressors)
			{
				comp.SetTreeSelection(comp.IsSelected);
			}

			this.InvokeUpdateManyOneTime();
		}

		/// <summary>
		/// Rebuilds the node's ChildTreeLocations each time, so leaves end up with an empty
		/// collection rather than null, which IsChannel and the expand helpers rely on.
		/// </summary>
		private static void BuildHierarchy(TreeLocation node, List<TreeLocation> items)
		{
			node.ChildTreeLocations = new ObservableCollection<TreeLocation>();

			// we currently are not interested in other things just add folders as childs
			var canFit = items.Where(x => x.ParentId == node.AssetId).ToList();
			// These non-folder children are collected only to be removed by the Except below, so
			// they never become tree nodes.
			var childs = canFit.Where(x => x.AssetType != NormevexAFElementType.Folder).ToList();
			var folders = canFit.Where(x => x.AssetType == NormevexAFElementType.Folder).ToList();

			// A folder whose children are all leaves is removed as well, and so is an empty folder
			// (0 == 0). Example: folder F holds leaf A and node B, which has its own child, so 2
			// != 1 and F stays; folder G holding only leaves goes.
			foreach (var oneThrow in folders)
			{
				var grandChilds = items.Where(c => c.ParentId == oneThrow.AssetId).ToList();
				var grandPlace = grandChilds.Where(c => items.Where(x => x.ParentId == c.AssetId).ToList().Count == 0).ToList();

				if (grandChilds.Count == grandPlace.Count)
				{
					childs.Add(oneThrow);
				}
			}

			canFit = canFit.Except(childs).ToList();
			canFit.Each(c => { c.IsBookmarkLocation = false; });

			// The remaining children are sorted by Name, get this node as ParentLocation, and are
			// built recursively.
			var orderedList = canFit.OrderBy(x => x.Name);

			foreach (var item in orderedList)
			{
				node.ChildTreeLocations.Add(item);
			}

			node.ChildTreeLocations.Each(c => { c.ParentLocation = node; });
			foreach (var child in node.ChildTreeLocations)
			{
				BuildHierarchy(child, items);
			}
		}

		protected override void OnItemsLoaded()
		{
			base.OnItemsLoaded();

			try
			{
				// Attribute locations appear only when UseDebug is set, and only locations of
				// ConnectedDatabase are kept.
				this.LocationItems = this.Items.OfType<Location>().Where(
				loc => (this.UseDebug || loc.AssetType != NormevexAFElementType.Attribute)
				&& loc.Database == this.ConnectedDatabase).ToList();

				this.allTreeItems = this.LocationItems.Where(item => item.AssetType != NormevexAFElementType.Property).Select(CreateTreeLocation).ToList();

				// Handlers are taken off the old tree's root nodes before the new tree is
				// assigned. On the first load AssetsTree is still null, and Each does nothing.
				this.AssetsTree.Each(t => t.PropertyChanged -= this.HandleTreeNodeLocationSelectionChanged);
				this.allTreeItems.Each(t => t.PropertyChanged += this.HandleTreeNodeLocationSelectionChanged);

				this.AssetsTree = this.LoadTree(this.allTreeItems);

				foreach (var item in this.allTreeItems)
				{
					// Any node asking to update its wrapped location triggers the batched
					// notification.
					item.InvokeUpdateWrappedLocation += this.InvokeUpdateManyOneTime;
				}

				this.UpdateSelection();

				// The Context argument is passed, but the command walks AssetsTree from its roots.
				this.ExpandToSelectedCommand?.Execute(this.Context);
			}
			catch (Exception e)
			{
				e.Log("failed to load hierarchy");
			}
		}

		private static TreeLocation CreateTreeLocation(Location loc)
		{
			return new TreeLocation
			{
				Name = loc.Name,
				WrappedLocation = loc,
				Database = loc.Database,
				IsSelected = loc.IsSelected,
				AssetType = loc.AssetType,
				AssetId = loc.AssetId,
				ParentId = loc.ParentId,
				IsQuickView = loc.IsQuickView,
				Path = loc.Path,
				Id = loc.Id,
				Template = loc.Template,
			};
		}

		/// <summary>
		/// Acts only when IsItemSelected becomes true on a node other than SelectedItem.
		/// SetNewLocation sets SelectedItem before IsItemSelected, so its own selection does not
		/// run the wrapped location's Command.
		/// </summary>
		private void HandleTreeNodeLocationSelectionChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (sender is TreeLocation location && e.PropertyName == "IsItemSelected")
			{
				// Only execute allowed items
				if (!location.IsItemSelected || location == this.SelectedItem)
				{
					return;
				}

				location.WrappedLocation.Command?.Execute(location.WrappedLocation);
			}
		}

		/// <summary>
		/// Flags are cleared before the event is raised, so nodes that handlers flag again go out
		/// in the next flush.
		/// </summary>
		private void InvokeUpdateManyOneTime()
		{
			var locs = this.allTreeItems?.Where(x => x.WrappedLocationNeedUpdate).ToList();

			if (locs.IsNullOrEmpty())
			{
				return;
			}

			locs.Each(x => { x.WrappedLocationNeedUpdate = false; });

			this.LocationSelectionsChanged?.Invoke(locs, EventArgs.Empty);
		}

		protected override void OnUpdated(IEnumerable<Record> updates)
		{
			try
			{
				base.OnUpdated(updates);
				// A Property location updated to not-selected clears IsSelected on the loaded
				// attribute whose ParentId matches its AssetId.
				IEnumerable<Location> bookmarkdelete = updates.OfType<Location>().Where(loc => loc.AssetType == NormevexAFElementType.Property && loc.IsSelected == false);
				bookmarkdelete.Each(this.UnselectAttribute);
			}
			catch (Exception e)
			{
				e.Log("Update of TreeViewModel failed");
			}
		}

		protected override void OnDeleted(IEnumerable<Record> deletes)
		{
			base.OnDeleted(deletes);
			this.UnselectTreeItems(deletes.OfType<Location>().ToList());
		}

		private void UpdateContext(IEnumerable<Record> updated)
		{
			try
			{
				// Only the first Database record in the batch counts. Example: if Context.Database
				// is "A" and a record for "B" arrives, ConnectedDatabase becomes "B" and Restart
				// runs. A record for "A" changes nothing.
				var loc = updated.OfType<Location>().FirstOrDefault(x => x.AssetType == NormevexAFElementType.Database);

				if ((this.Context == null && loc != null)
					|| (loc != null && this.Context != null && this.Context.Database != loc.Database))
				{
					this.ConnectedDatabase = loc.Database;
					this.Restart();
				}
			}
			catch (Exception ex)
			{
				ex.Log("Failed to set application context.");
			}
		}

		/// <summary>
		/// Each attribute copies IsSelected from the first stored location that matches it, which
		/// scans the store once per attribute. Both lists are filled together in one
		/// Application.Update.
		/// </summary>
		private void LoadAttributes(TreeLocation context)
		{
			if (context == null)
			{
				return;
			}

			var loadedAttributes = this.attributesViewModel.GetAssetAttributes(context.AssetId);

			loadedAttributes.Each(
				att =>
				{
					var loc = this.Store.All(new Location()).FirstOrDefault(
						loc => this.attributesViewModel.DoesAssetMatchLocation(att, loc));

					if (loc != null)
					{
						att.IsSelected = loc.IsSelected;
					}

					// Bool bandpass setpoint attributes are shown as Double.
					if (att.CategoryStrings.Contains("Setpoint.Category.Attribute.Bandpass") && att.DataType == DataType.Bool)
					{
						att.DataType = DataType.Double;
					}

					this.attributesViewModel.AttachAttributeChangeNotification(att);
				});

			var qvAttributes = this.CreateQuickViewAttributes(context);

			Application.Update(
				() =>
				{
					this.Attributes.AddRange(loadedAttributes);
					this.QuickViews.AddRange(qvAttributes);
				});
		}

		/// <summary>
		/// Each bookmark becomes an attribute carrying its ConnectionString as StringValue and its
		/// BookmarkId as ParentId.
		/// </summary>
		private List<AssetAttribute> CreateQuickViewAttributes(Location context)
		{
			var qvAttributes = new List<AssetAttribute>();

			var bookmarks = this.bookmarkManager.GetBookmarks(true);

			// Matches by name prefix on the path, so a location named "A" also picks up bookmarks
			// under "AB". StartsWith with one string argument is culture-sensitive. With no
			// location selected no bookmark matches.
			qvAttributes.AddRange(bookmarks.Where(b => context != null && b.Path.StartsWith(context.Name)).Select(bookmark => new AssetAttribute()
			{
				Name = bookmark.Name,
				DisplayName = bookmark.UserName,
				StringValue = bookmark.ConnectionString,
				ParentId = new CoreGuid(bookmark.BookmarkId),
			}));
			return qvAttributes;
		}

		public void ClearAllSelections()
		{
			// Nodes are unchecked without propagating up or down, but each one flags its wrapped
			// location. The final pass clears any flags that LocationSelectionsChanged handlers
			// set again.
			this.allTreeItems.Each(item => item.SetTreeSelection(false, updateDirection: TreeLocation.UpdateDirections.None, updateWrappedLocation: true));
			this.InvokeUpdateManyOneTime();
			this.allTreeItems.Each(x => { x.WrappedLocationNeedUpdate = false; });
		}

		private void BookmarkServiceEvents_UpdatedEvent(IList<Location> obj)
		{
			//// notify quickviews if new bookmark added
			this.UpdateQuickViewList();
		}

		/// <summary>
		/// The list is cleared at once, and the new items are added later from a started task
		/// through Application.Update.
		/// </summary>
		private void UpdateQuickViewList()
		{
			this.QuickViews.Clear();
			var qvAttributes = this.CreateQuickViewAttributes(this.SelectedItem);

			Task.Factory.StartAction(() =>
			{
				Application.Update(
					() => { this.QuickViews.AddRange(qvAttributes); });
			});
		}

		public void SetNewLocation(Location newLocation)
		{
			// The edit store is emptied first, so it then holds only the clone of newLocation.
			var allLocations = this.editStore.All(new Location()).ToList();
			this.editStore.DeleteMany(allLocations);

			var clonedLoc = newLocation.Clone();
			this.editStore.Update(clonedLoc);

			Application.Update(
				() =>
				{
					var selected = this.allTreeItems?.FirstOrDefault(t => t.Name == newLocation.Name);
					if (selected != null)
					{
						this.SelectedItem = selected;
						this.SelectedItem.IsItemSelected = true;
						// Expands the ancestors of the newly selected node, so that it shows.
						var item = this.allTreeItems.FirstOrDefault(loc => loc.AssetId == selected.ParentId);
						this.ExpandAncestors(item);
					}
				});
		}

		/// <summary>
		/// Walks up by ParentId and stops when no node has that AssetId, as happens above the root.
		/// </summary>
		private void ExpandAncestors(TreeLocation current)
		{
			if (current == null)
			{
				return;
			}

			current.IsExpanded = true;
			this.ExpandAncestors(this.allTreeItems.FirstOrDefault(loc => loc.AssetId == current.ParentId));
		}

		private static bool IsChannel(TreeLocation location)
		{
			// True when every child is an Element or EventFrame, and also when there are no
			// children. A null child fails the pattern and gives false.
			return location.ChildTreeLocations.All(c => c?.AssetType is NormevexAFElementType.Element or NormevexAFElementType.EventFrame);
		}

		/// <summary>
		/// Descent stops at such nodes, which, together with their subtrees, keep their current
		/// expansion.
		/// </summary>
		private static void ExpandChildren(TreeLocation current)
		{
			if (IsChannel(current))
			{
				return;
			}

			current.IsExpanded = true;
			current.ChildTreeLocations.Each(ExpandChildren);
		}

		/// <summary>
		/// Collapses the children first, then the node itself. Database nodes stay expanded.
		/// </summary>
		private static void CollapseChildren(TreeLocation current)
		{
			if (!current.ChildTreeLocations.IsNullOrEmpty())
			{
				current.ChildTreeLocations.Each(CollapseChildren);
			}

			current.IsExpanded = current.AssetType == NormevexAFElementType.Database;
		}

		/// <summary>
		/// Returns true when the node ends up expanded or is itself IsSelected, so ancestors open
		/// above every selected node. The non-short-circuit | visits all children. Example: root R,
		/// folder F, selected leaf M; M returns true, so F expands, and R expands because it is a
		/// Database node.
		/// </summary>
		private static bool ExpandToSelected(TreeLocation current)
		{
			var childrenExpanded = false;

			if (!current.ChildTreeLocations.IsNullOrEmpty())
			{
				childrenExpanded = current.ChildTreeLocations.Aggregate(false, (agg, loc) => agg | ExpandToSelected(loc));
			}

			var isRoot = current.AssetType == NormevexAFElementType.Database;
			current.IsExpanded = childrenExpanded | isRoot;
			return current.IsExpanded || current.IsSelected;
		}

		private void ExecuteToggleSelectionCommand()
		{
			if (this.SelectedItem == null)
			{
				return;
			}

			// Only a node that is not selected (false) becomes selected; a selected or partly
			// selected (null) node is cleared, as its check box does on a click. The change is not
			// saved right away.
			this.SelectedItem.SetTreeSelection(this.SelectedItem.TreeSelection == false, updateWrappedLocation: false);
		}

		public void UnselectTreeItems(List<Location> deletedItems)
		{
			foreach (var location in deletedItems)
			{
				if (location.AssetType == NormevexAFElementType.Property)
				{
					// what is PropertySockets? A workaround to save bookmarks knowledge which LocationBound to which channel/or abb
					// here we cannot resolve, because Property maps to element
					continue;
				}

				var treeLocation = this.allTreeItems?.FirstOrDefault(x => x.Name == location.Name);
				// Only fully checked nodes (true) are unchecked. Each one is flushed right away,
				// and its flag is reset after the handlers have run.
				if (treeLocation?.TreeSelection != null && treeLocation.TreeSelection == true)
				{
					treeLocation.SetTreeSelection(false);
					this.InvokeUpdateManyOneTime();
					treeLocation.WrappedLocationNeedUpdate = false;
				}
			}
		}

		public void SelectTreeItems(IEnumerable<Location> addedItems)
		{
			foreach (var location in addedItems)
			{
				if (location.AssetType == NormevexAFElementType.Property)
				{
					// what is PropertySockets? A workaround to save bookmarks knowledge which LocationBound to which channel/or abb
					// here we cannot resolve, because Property maps to element
					continue;
				}

				var item = this.allTreeItems?.FirstOrDefault(x => x.Name == location.Name);
				// A missing node makes the test true, and item?. then does nothing. Unchecked and
				// partial (null) nodes become checked, and no flush follows here.
				if (item?.TreeSelection == null || item.TreeSelection != true)
				{
					item?.SetTreeSelection(true);
				}
			}
		}

		/// <inheritdoc />
		protected override void UpdateInner(IEnumerable<Record> updates)
		{
		}

		private void UnselectAttribute(Location attLoc)
		{
			// Only the first attribute whose ParentId equals the location's AssetId is changed.
			var loc = this.Attributes.FirstOrDefault(att => att.ParentId.Equals(attLoc.AssetId));
			if (loc != null)
			{
				loc.IsSelected = false;
			}
		}
	}
}
