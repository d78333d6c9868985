/*
 * Shows the locations that sit under one current context location, together with that context's
 * attribute records. The context comes from edit store records: GetNewContext picks the first
 * qualifying Location, and UpdateContext adopts a clone of it and restarts only when the asset id
 * or DBType changes. LoadData derives the context, computes descendents for the where filter, runs
 * base loading, and then loads attributes. ClearData undoes this and clears the UI-bound
 * collections. Preference updates that carry a ScaleType reload the attributes, and updates to
 * unselected published variables clear the selection on matching attributes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Client.Display;

namespace Normevex.CoreDisplay.ViewModels
{
	public class NavigationViewModel : ViewModel<Location>
	{
		public Location Context
		{
			get { return context; }
			set { context = value; }
		}
		public bool ShowPoints
		{
			get { return show_all_points; }
			set
			{
				// Restarts only when Set reports a real change and the view model is active, so
				// the where filter runs again with the new setting.
				if(Set(ref show_all_points, value, () => ShowPoints))
				{
					if(this.Active)
						base.Restart();
				}
			}
		}
		public bool UseDebug { get; set; }
		public ManualObservableCollection<Record> Attributes
		{
			get { return attributes; }
			set
			{
				Set(ref attributes, value, () => Attributes);
			}
		}

		public const string TheName = "AssetNavigator";

		AssetAttributesViewModel attributesViewModel;
		Location context;

		IStore editStore;
		IProvider attributeProvider;
		/// <summary>
		/// Filled by GetDescendents in LoadData before base.LoadData runs, because
		/// WhereIsChildOrDescendentOfContext checks membership in it by AssetId.
		/// </summary>
		List<Location> descendents = new List<Location>();
		bool show_all_points = true;
		ManualObservableCollection<Record> attributes = new ManualObservableCollection<Record>();

		public NavigationViewModel(IStore locationStore, IStore editStore, AssetAttributesViewModel attributesViewModel, IProvider attribute_provider, 
			IProviderEvents attributeProviderEvents, IStore preferencesStore) :
			base(TheName, locationStore)
		{

			where = WhereIsChildOrDescendentOfContext;
			EnableEditsAndUpdates = true;
			EnableDeletes = false;
			CloneItems = true;
			this.editStore = editStore;
			this.attributesViewModel = attributesViewModel;
			this.attributeProvider = attribute_provider;
			this.UseDebug = false;
			editStore.Added += UpdateContext;
			editStore.Updated += UpdateContext;
			preferencesStore.Updated += PreferencesStore_Updated;
			// Any change to a Location's NameAndPath restarts loading, which re-applies the filter
			// and the ordering.
			locationStore.RegisterPropertyChangedNotification("NameAndPath", (rec, propValue, propName, oldPropValue) =>
			{
				var loc = rec as Location;
				if(loc.IsNotNull())
				{
					this.Restart();
				}
			});
			// Sort key is Description followed by Name; for example, Description "Pump" and Name
			// "A1" give "PumpA1".
			this.OrderBy = (i) => (i as Location).Description + (i as Location).Name;
			attributeProviderEvents.DatabaseInitializedEvent += AttributeProviderEvents_DatabaseInitializedEvent;

		}

		private void AttributeProviderEvents_DatabaseInitializedEvent()
		{
			// Runs the restart as a task instead of on the thread that raised the event.
			Task.Factory.StartAction(() =>
			{
				this.Restart();
			});
		}

		/// <summary>
		/// Rejects every location while there is no context or when the name is empty. Locations
		/// that do not trigger mustBeDescendentGroup pass directly; the rest must be a showable
		/// group and appear in descendents.
		/// </summary>
		bool WhereIsChildOrDescendentOfContext(Location location, string alias)
		{
			if (Context != null && location.Name.IsNotNullOrEmpty())
			{
				var mustBeDescendentGroup = show_all_points || location.ParentId != Context.AssetId
					|| location.AssetType == NormevexAFElementType.ModelGroup || location.AssetType == NormevexAFElementType.MeasurementGroup
					|| location.AssetType == NormevexAFElementType.Global
					|| (!UseDebug && location.AssetType == NormevexAFElementType.Instrument || location.AssetType == NormevexAFElementType.PublishedVariable);

				var isShowableGroup = (show_all_points && location.AssetId != Context.AssetId) && (location.AssetType == NormevexAFElementType.Collection ||
					location.AssetType == NormevexAFElementType.PublishedGroup || location.AssetType == NormevexAFElementType.ModelGroup ||
					location.AssetType == NormevexAFElementType.MeasurementGroup);

				if (mustBeDescendentGroup)
					return isShowableGroup && descendents.Any(d => d.AssetId == location.AssetId);
				else
					return true;
			}
			return false;
		}

		protected override void LoadData()
		{
			try
			{
				if(attributeProvider.IsActive())
				{
					// The context is read again from the edit store on every load, so it can
					// change between restarts.
					Context = GetNewContext(editStore.All(new Location()));
					if (Context.IsNotNull())
					{
						descendents = GetDescendents(Context);
						base.LoadData();
						LoadAttributes(Context);
					}
				}
			}
			catch (Exception ex)
			{
				// Exceptions are logged and swallowed, so a failure can leave a partial load in
				// place.
				ex.Log("failed to load attributes");
			}
		}

		protected override void ClearData()
		{
			base.ClearData();
			Context = null;
			// Attribute notifications are detached before the collection is cleared, and the clear
			// is marshalled through UI.Update.
			Attributes.Each(item =>
			{
				attributesViewModel.DetachAttributeChangeNotification(item);
			});
			
			UI.Update(() =>
			{
				Attributes.Clear();
			});
		}


		private void PreferencesStore_Updated(IEnumerable<Record> obj)
		{
			if (Context != null)
			{ 
				// Only a ScaleType record in the update triggers a reload; other preference
				// changes are ignored.
				var prefs = obj.Any(item => item.GetType() == typeof(ScaleType));
				if (prefs)
				{
					Attributes.Clear();
					LoadAttributes(Context);
				}
			}
		}

		void UpdateContext(IEnumerable<Record> added)
		{
			try
			{
				var newContext = GetNewContext(added);
				// Adopts the new context when none is set yet, or when the AssetId or DBType
				// differs; for example, the same AssetId with a different DBType still restarts. A
				// null result keeps the current context.
				if (Context == null && newContext != null || newContext != null && Context != null && (Context.AssetId != newContext.AssetId || Context.DBType != newContext.DBType))
				{
					Context = newContext.Clone<Location>();
					this.Restart();

					UI.RaiseCommandHandlers(DisplayCommands.RootLocationChanged);
				}
			}
			catch(Exception ex)
			{
				ex.Log("Failed to set application context.");
				// After any failure the context is cleared, so later loads find no context until a
				// new one arrives.
				Context = null;
			}
		}

		Location GetNewContext(IEnumerable<Record> added)
		{
			// A Location qualifies when its AssetId is not empty, or when it is a GlobalDatabase
			// even with an empty id. When several qualify, an error is logged and the first one is
			// used.
			var contexts = added.Where(item => item is Location && ((item as Location).AssetId != Guid.Empty || (item as Location).AssetType == NormevexAFElementType.GlobalDatabase));
			if (contexts.Count() > 1)
			{
				Log.AtError("Should not have more than one context available");
			}

			var location = contexts.FirstOrDefault();
			return location as Location;
		}

		void LoadAttributes(Location context)
		{
			var attributes = attributesViewModel.GetAssetAttributes(context.AssetId);
			attributes.Each(att =>
			{
				// Copies IsSelected from the matching stored location and attaches change
				// notification before the attributes are added to Attributes through UI.Update.
				var loc = Store.All(new Location()).FirstOrDefault(item => attributesViewModel.DoesAssetMatchLocation(att, item));
				if (loc.IsNotNull())
				{
					att.IsSelected = loc.IsSelected;
				}
				attributesViewModel.AttachAttributeChangeNotification(att);
			});

			UI.Update(() =>
			{
				Attributes.AddRange(attributes);
			});
		}

		/// <summary>
		/// Gets the model groups below the context that are neither inside a nested collection nor below an instrument root
		/// </summary>
		/// <param name="context"></param>
		/// <returns></returns>
		List<Location> GetDescendents(Location context)
		{
			// Collections, Root elems, and Function Loc

			var collections = attributeProvider.GetElements(context.AssetId, NormevexAFElementType.Collection).ToList();

			// Instrument roots are fetched only when UseDebug is false; otherwise the list stays
			// empty and nothing is excluded as an instrument descendant.
			IList<Guid<IAsset>> instrumentRootList = null;
			if (UseDebug == false)
			{
				instrumentRootList = attributeProvider.GetGuids(Guid<IAsset>.Empty, NormevexAFElementType.Instrument);
			}
			instrumentRootList = instrumentRootList ?? new List<Guid<IAsset>>();
			// Keeps elements whose parent is not a collection other than the context itself, and
			// that do not lie below any instrument root.
			var functionLocations = attributeProvider.GetElements(context.AssetId, NormevexAFElementType.ModelGroup).Where(location => !(from b in collections
																																	where context.AssetId != b.AssetId
																																		&& b.AssetId == location.ParentId
																																	select b).Any() && !IsChildOfInstrumentRoot(instrumentRootList, location)).ToList();
			return functionLocations;
		}

		private bool IsChildOfInstrumentRoot(IList<Guid<IAsset>> instrumentRootList, Location loc)
		{
			foreach (Guid<IAsset> rootGuid in instrumentRootList)
			{
				// A non-empty path from a root to the location counts as containment, and the
				// first match returns. This costs one GetPath call per root for each location
				// checked.
				string pathFromRoot = attributeProvider.GetPath(rootGuid, loc.AssetId);
				if (pathFromRoot.IsNotNullOrEmpty())
				{
					return true;
				}
			}

			return false;
		}


		/// <summary>
		/// After base handling, each unselected published-variable location clears IsSelected on
		/// the attribute whose ParentId equals its AssetId and whose Key equals its Description.
		/// </summary>
		protected override void OnUpdated(IEnumerable<Record> updates)
		{
			try
			{
				base.OnUpdated(updates);
				var attLocs = updates.Where(r => r is Location && (r as Location).AssetType == NormevexAFElementType.PublishedVariable && !(r as Location).IsSelected);
				if (attLocs.IsNotNull() && attLocs.Count() > 0)
				{
					attLocs.Each(attLoc =>
					{
						var att = Attributes.FirstOrDefault(attribute =>
						{
							if ((attribute as AssetAttribute).ParentId == (attLoc as Location).AssetId &&
							(attribute as AssetAttribute).Key == (attLoc as Location).Description)
								return true;
							else
								return false;
						});
						if (att.IsNotNull())
						{
							(att as AssetAttribute).IsSelected = false;
						}
					});
				}
			}
			catch (Exception ex)
			{
				ex.Log("OnUpdated");
			}
			
		}
}
}
