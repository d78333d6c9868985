/*
 * Loads records of type T from a store into an observable Items list, keeps that list in step with
 * the store's add, update, delete and new-database events, and writes user edits back to the
 * store. LoadData subscribes to the store and validation engine and starts the query, and
 * ClearData undoes both. RunQuery sorts and filters the results and hooks OnChange onto every
 * sub-record. Edits flow from OnChange into registered change handlers or a store update, or are
 * queued while Transaction runs. Removing rows from Items can delete the matching branches from
 * the store through ReconcileItemsWithStore.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.Core.Client
{
	/// <summary>
	/// T is the record type this view model accepts: Where, AttachChangeNotification and
	/// DeleteItems all skip records that are not T.
	/// </summary>
	public class ViewModel<T> : ViewModel, IDisposable
		where T : Record
	{
		private readonly bool showBusyOnViewLoad;
		private readonly bool validateOnLoad;
		private readonly ResetTask validateItemsTask;
		protected readonly IValidationEngine Engine;
		protected readonly IStore Store;

		/// <summary>
		/// Filter taking the record and UserNameId; a record is shown only when this returns true.
		/// </summary>
		protected Func<T, string, bool> where;
		protected ObservableCollection<Record> items;
		private bool enableEditsAndUpdates;
		/// <summary>
		/// Set only for the span of NotifyOnlyChange so that values pushed in from the store are
		/// not written back by OnChange; it applies to every record of this view model, not just
		/// the one being updated.
		/// </summary>
		private volatile bool ignoreChanges;

		/// <summary>
		/// While true, OnChange queues changes into transactionUpdates instead of writing them, and
		/// Transaction replays them at its end.
		/// </summary>
		private volatile bool inTransaction;
		/// <summary>
		/// Count of T records rejected by Where since the last ResetHidden.
		/// </summary>
		private int hidden;

		public ICommand DeleteItem { get; set; }
		public Func<Record, string> OrderBy { get; set; }
		public bool IsReadOnly { get; set; }
		public bool DeleteRootOnly { get; set; }

		public int CurrentPage { get; set; }

		public bool CloneItems { get; set; }

		public bool DisableDatabaseDeletes { get; set; }

		public int PageSize { get; set; }

		/// <summary>
		/// Keyed by runtime record type, with typeof(Record) acting as the fallback entry; a
		/// handler returns true when it has dealt with the change itself.
		/// </summary>
		private readonly Dictionary<Type, Func<Record, PropertyChangedEventArgs, bool>> changeHandlers = new Dictionary<Type, Func<Record, PropertyChangedEventArgs, bool>>();
		private readonly List<Tuple<Record, PropertyChangedEventArgs>> transactionUpdates = new List<Tuple<Record, PropertyChangedEventArgs>>();

		/// <summary>
		/// Sets defaults: adds are on, updates and deletes are off, queries run asynchronously, and
		/// the filter accepts everything. The ResetTask that validates after loading exists only
		/// when validateOnLoad is true.
		/// </summary>
		public ViewModel(string nameId, Record defaultRecord, IStore store, bool showBusyOnViewLoad = false, IValidationEngine engine = null, Func<T, string, bool> @where = null, bool validateOnLoad = false)
		{
			CurrentPage = 0;
			PageSize = 0;
			DeleteRootOnly = false;
			this.validateOnLoad = validateOnLoad;
			this.showBusyOnViewLoad = showBusyOnViewLoad;
			NameId = nameId;
			Engine = engine;
			items = new ObservableCollection<Record>();
			Query = defaultRecord;
			Store = store;
			OrderBy = r => string.Empty;
			DisableDatabaseDeletes = false;
			// The command can run only for a record that is currently in Items; the removal raises
			// CollectionChanged, which can delete the record's branch from the store.
			DeleteItem = new DelegateCommand<Record>(r => r != null && Items.Contains(r), r => Items.Remove(r));
			this.@where = @where ?? ((r, s) => true);
			EnableAdds = true;
			EnableUpdates = false;
			EnableDeletes = false;
			UseAsyncQuery = true;
			IsReadOnly = false;

			if (validateOnLoad)
			{
				validateItemsTask = new ResetTask(ValidateItems);
			}
		}

		[UsedImplicitly]
		public object this[string key] => Items.OfType<ControlPreference>().FirstOrDefault(cp => cp.Name.Equals(key, StringComparison.OrdinalIgnoreCase));

		/// <summary>
		/// Passes false for validateOnLoad to the chained constructor and then creates the
		/// ResetTask here, so at most one is built. Query becomes a fresh T instead of a supplied
		/// record.
		/// </summary>
		public ViewModel(
			string nameId,
			IStore store,
			bool showBusyOnViewLoad = false,
			bool validateOnLoad = false,
			IValidationEngine engine = null,
			Func<T, string, bool> @where = null) : this(nameId, null, store, showBusyOnViewLoad, engine, @where, false)
		{
			this.validateOnLoad = validateOnLoad;
			if (validateOnLoad)
			{
				validateItemsTask = new ResetTask(ValidateItems);
			}

			Query = Activator.CreateInstance<T>();
			NameId = nameId;
		}

		/// <summary>
		/// The form most view models call: the engine before a filter that looks at the record
		/// only, not at the user name.
		/// </summary>
		public ViewModel(string nameId, IStore store, bool showBusyOnViewLoad, IValidationEngine engine, Func<T, bool> @where)
			: this(nameId, store, showBusyOnViewLoad, false, engine, @where == null ? null : (r, s) => @where(r))
		{
		}


		/// <summary>
		/// The setter attaches ItemsCollectionChanged to the new collection, so removals from any
		/// assigned list reach ReconcileItemsWithStore.
		/// </summary>
		public override ObservableCollection<Record> Items
		{
			get { return items; }
			set
			{
				Set(ref items, value);
				AttachItemsCollectionChangeNotification();
			}
		}

		public bool EnableAdds { get; set; }
		public bool EnableUpdates { get; set; }

		/// <summary>
		/// Turning this on also turns on EnableUpdates, but turning it off leaves EnableUpdates
		/// alone. With EnableUpdates true and this false, OnChange ignores edits and
		/// AttachChangeNotification does not subscribe.
		/// </summary>
		public bool EnableEditsAndUpdates
		{
			get { return enableEditsAndUpdates; }
			set
			{
				if (value)
				{
					EnableUpdates = true;
				}

				enableEditsAndUpdates = value;
			}
		}

		public bool EnableDeletes { get; set; }

		/// <summary>
		/// The Enable flags are read here and again in ClearData, so they must not change in
		/// between, or a -= there will not match the += made here.
		/// </summary>
		protected override void LoadData()
		{
			if (Engine.IsNotNull())
			{
				Engine.Changes += OnValidationChanges;
			}

			Store.NewDatabase += OnNewDatabase;
			if (EnableAdds)
			{
				Store.Added += OnAdded;
			}
			if (EnableUpdates)
			{
				Store.Updated += OnUpdated;
			}
			if (EnableDeletes)
			{
				Store.Deleted += OnDeleted;
			}

			UpdateItemsCollection();
		}

		/// <summary>
		/// ResetHidden goes through UI.Update before the query runs, so Hidden counts only
		/// rejections from this load. When UseAsyncQuery is false the caller blocks until the query
		/// and its UI update have run.
		/// </summary>
		protected Task UpdateItemsCollection()
		{
			if (showBusyOnViewLoad)
			{
				UI.Busy(true);
			}

			// Delay the bindings
			UI.Update(ResetHidden);

			var task = GetUpdateItemsCollectionTask();
			if (!UseAsyncQuery)
			{
				task.Wait();
			}

			return task;
		}

		protected virtual Task GetUpdateItemsCollectionTask()
		{
			return Task.Factory.StartAction(RunQuery);
		}

		/// <summary>
		/// The query runs on the task given by GetUpdateItemsCollectionTask, and only the
		/// assignment to Items and the registrations go through UI.Update. LINQ OrderBy is stable,
		/// so with the default key (always the empty string) the store's order is kept.
		/// </summary>
		protected void RunQuery()
		{
			var items = QueryData();

			UI.Update(() =>
			{
				Items = new ObservableCollection<Record>(items.OrderBy(OrderBy).ToList());

				foreach (var item in Items)
				{
					// Sub-records are registered before their parent; the filter on Id keeps the
					// parent from being registered twice.
					foreach (var subItem in item.GetItems().Where(aditem => aditem.Id != item.Id))
					{
						subItem.RegisterNotifyProperties();
					}

					item.RegisterNotifyProperties();
				}

				Change("Items");
				OnItemsLoaded();

				if (showBusyOnViewLoad)
				{
					UI.NotBusy();
				}
			});
		}

		/// <summary>
		/// Validation is triggered through the ResetTask only when validateOnLoad created one.
		/// </summary>
		protected virtual void OnItemsLoaded()
		{
			if (validateItemsTask.IsNotNull())
			{
				validateItemsTask.Set();
			}
		}

		/// <summary>
		/// Flattens every item's GetItems into one list, so the engine receives all sub-records in
		/// a single call.
		/// </summary>
		private void ValidateItems()
		{
			if (Engine.IsNotNull() && validateOnLoad)
			{
				var records = new List<Record>();
				foreach (var item in Items)
				{
					records.AddRange(item.GetItems());
				}

				Engine.Validate(records);
			}
		}

		/// <summary>
		/// EmptyRecord, when set, is always first, ahead of the store results that pass Where. If
		/// any step throws, the error is logged and an empty list is returned, so the view shows no
		/// rows.
		/// </summary>
		protected virtual List<Record> QueryData()
		{
			var returnRecords = new List<Record>();
			try
			{
				Log.It("Query Data, " + NameId, () =>
				{
					if (EmptyRecord.IsNotNull())
					{
						returnRecords.Add(EmptyRecord);
					}

					List<Record> queried = null;

					queried = (CloneItems ? Store.AllCloned(Query) : Store.All(Query)).ToList();

					// Each record rejected here adds one to Hidden. For example, 10 store records
					// of which 3 fail the filter leave Hidden at 3.
					returnRecords.AddRange(queried.Where(Where));

					AttachChangeNotification(returnRecords);
				});

				return returnRecords;
			}
			catch (Exception ex)
			{
				returnRecords = new List<Record>();
				ex.Log("Query Data Failed");
			}

			return returnRecords;
		}

		public Record EmptyRecord { get; set; }

		public bool UseAsyncQuery { get; set; }

		public bool IgnoreNewDatabase { get; set; }

		private void OnNewDatabase()
		{
			if (!IgnoreNewDatabase)
			{
				Restart();
			}
		}

		/// <summary>
		/// Unsubscribes with the same flags LoadData used, then detaches OnChange from every
		/// sub-record before clearing the list.
		/// </summary>
		protected override void ClearData()
		{
			Log.AtDebug("Clearing Data: " + NameId);
			if (Engine.IsNotNull())
			{
				Engine.Changes -= OnValidationChanges;
			}

			Store.NewDatabase -= OnNewDatabase;
			if (EnableAdds)
			{
				Store.Added -= OnAdded;
			}
			if (EnableUpdates)
			{
				Store.Updated -= OnUpdated;
			}
			if (EnableDeletes)
			{
				Store.Deleted -= OnDeleted;
			}

			CurrentPage = 0;
			DetachChangeNotification(Items);
			UI.Update(() => Items.Clear());
		}

		/// <summary>
		/// The checks run in a fixed order: inactive, suppressed, updates without edits, or
		/// notification-only events are all dropped. Only then are changes either queued for a
		/// transaction or sent to the handlers, and they are written to the store when no handler
		/// claims them.
		/// </summary>
		protected virtual void OnChange(object sender, PropertyChangedEventArgs args)
		{
			if (!Active)
			{
				return;
			}

			if (ignoreChanges)
			{
				return;
			}

			if (EnableUpdates && !EnableEditsAndUpdates)
			{
				return;
			}

			if (args is NotifyPropertyChangedEventArgs)
			{
				return;
			}

			var record = sender as Record;

			if (inTransaction)
			{
				transactionUpdates.Add(Tuple.Create(record, args));
				return;
			}

			if (!RegisteredChangeHandling(record, args))
			{
				Store.BeginTransaction(s => s.Update(record));
			}
		}

		/// <summary>
		/// The handler for the exact runtime type runs first; the typeof(Record) handler runs only
		/// when there is none or it returned false.
		/// </summary>
		private bool RegisteredChangeHandling(Record record, PropertyChangedEventArgs args)
		{
			var handled = false;
			if (changeHandlers.TryGetValue(record.GetType(), out var handler))
			{
				handled = handler.Invoke(record, args);
			}

			if (!handled && changeHandlers.TryGetValue(typeof(Record), out var baseHandler))
			{
				handled = baseHandler.Invoke(record, args);
			}

			return handled;
		}

		/// <summary>
		/// Registering a second handler for the same type replaces the first and logs a warning.
		/// </summary>
		protected void RegisterChangeHandler(Type type,Func<Record, PropertyChangedEventArgs, bool> handler)
		{
			if (changeHandlers.ContainsKey(type))
				Log.AtWarning($"Overwriting change handler for type '{type}' within view model '{GetType()}'");
			changeHandlers[type] = handler;
		}

		protected void DetachChangeNotification(IEnumerable<Record> records)
		{
			foreach (var item in records)
			{
				DetachChangeNotification(item);
			}
		}

		protected virtual void DetachChangeNotification(Record record)
		{
			foreach (var subItem in record.GetItems())
			{
				subItem.PropertyChanged -= OnChange;
			}
		}

		protected virtual void DetachItemsCollectionChangeNotification()
		{
			items.CollectionChanged -= ItemsCollectionChanged;
		}

		protected virtual void AttachItemsCollectionChangeNotification()
		{
			items.CollectionChanged += ItemsCollectionChanged;
		}

		/// <summary>
		/// Detaching before the action and reattaching in finally keeps store-originated values
		/// from being echoed back. NotifyAll then refreshes the bindings even if the action threw.
		/// </summary>
		protected void NotifyOnlyChange(Record record, Action action)
		{
			try
			{

				ignoreChanges = true;
				DetachChangeNotification(record);
				UI.Update(action);
			}
			finally
			{
				AttachChangeNotification(record);
				record.NotifyAll();

				ignoreChanges = false;
			}
		}

		/// <summary>
		/// Only T instances are hooked, so an EmptyRecord of another type gets no engine and no
		/// change handler.
		/// </summary>
		protected void AttachChangeNotification(IEnumerable<Record> records)
		{
			foreach (var item in records.OfType<T>())

			{
				AttachChangeNotification(item);
			}
		}

		/// <summary>
		/// Every sub-record gets the engine and UseActiveRecord even when read-only. OnChange is
		/// subscribed only under the same edit rules that OnChange itself checks.
		/// </summary>
		protected virtual void AttachChangeNotification(Record record)
		{
			// Get all of the sub records so we can attach to their change notifactions as well
			foreach (var subItem in record.GetItems())
			{
				subItem.Engine = Engine;
				subItem.UseActiveRecord = true;

				if (!IsReadOnly)
				{
					if (!EnableUpdates || EnableEditsAndUpdates)
					{
						subItem.PropertyChanged += OnChange;
					}
				}
			}
		}

		protected virtual void OnValidationChanges(IEnumerable<Guid> errors)
		{
			OnValidationChanges(errors, Items);
		}

		/// <summary>
		/// Iterates over a copy of the list so that handlers reacting to Notify can change Items.
		/// An item is flagged when any id in errors matches one of its Query.Items.
		/// </summary>
		protected void OnValidationChanges(IEnumerable<Guid> errors, IEnumerable<Record> items)
		{
			if (items != null)
			{
				foreach (var item in new List<Record>(items))
				{
					if (errors.Any(error => item.Query.Items.Any(r => r.Id == error)))
					{
						item.Notify("Error");
					}
				}
			}
		}

		protected virtual void OnAdded(IEnumerable<Record> added)
		{
			AddRecords(added);
		}

		/// <summary>
		/// Records are skipped when they are not T, fail Where, or match an existing row by
		/// AreSame. Each kept record is inserted at the position Items.Search finds for its OrderBy
		/// key. OnAddedComplete runs only if at least one insert succeeded.
		/// </summary>
		protected void AddRecords(IEnumerable<Record> added)
		{
			var onAdded = false;
			UI.Update(() =>
			{
				// This is bad...whenever a property changes it returns a record
				// and the record is re-added in the items list.
				// We found records with the same ids in the list; need to fix it
				// more patch-ish: don't allow duplicate records to pass into the collection
				foreach (var record in added)
				{
					if (record is T item && Where(item) && !Items.Any(r => record.AreSame(r)))
					{
						// But Error tooltip and update on Guid changed is important
						if (CloneItems)
						{
							// Cloned items are made active records again so that their edits still
							// reach the store.
							item = Store.MakeActiveRecord(item.Clone<T>());
						}
						AttachChangeNotification(item);

						var index = Items.Search(OrderBy, item);
						try
						{
							Items.Insert(index, item);
							item.RegisterNotifyProperties();
							onAdded = true;
						}
						catch (Exception ex)
						{
							ex.Log("Yo");
						}
					}
				}

			});

			if (onAdded)
			{
				OnAddedComplete();
			}
		}

		protected void OnUpdatedAndWait(IEnumerable<Record> updates)
		{
			try
			{
				UpdateAndWait(updates);
			}
			catch (Exception ex)
			{
				ex.Log("OnUpdated");
			}
		}

		protected virtual void OnUpdated(IEnumerable<Record> updates)
		{
			try
			{
				Update(updates);
			}
			catch (Exception ex)
			{
				ex.Log("OnUpdated");
			}
		}

		protected virtual void OnDeleted(IEnumerable<Record> deletes)
		{
			Delete(deletes);
		}

		public void Delete(IEnumerable<Record> deletes)
		{
			UI.Update(() => DeleteItems(deletes));
		}

		/// <summary>
		/// The collection handler is detached while rows are removed, so removals do not each start
		/// store deletes. UseActiveRecord is cleared first, so when OnDeletedComplete reports the
		/// removals, ReconcileItemsWithStore skips these rows instead of deleting them from the
		/// store again.
		/// </summary>
		protected virtual void DeleteItems(IEnumerable<Record> deletes)
		{
			try
			{
				DetachItemsCollectionChangeNotification();

				var removedItems = new List<Record>();
				foreach (var record in deletes)
				{
					if (record == null)
					{
						Log.AtDebug("DeleteItems called, record == null encountered");
						continue;
					}

					// Items may contains recordsWithText that no longer match the query
					// we do not want to complain about deleting those records
					// Only handle records which we process with this view model
					if (record is T || record.GetRootType() == record.GetType())
					{
						var item = Items.FirstOrDefault(x => x.Id == record.Id);

						if (item != null)
						{
							DetachChangeNotification(item);
							item.UseActiveRecord = false;
							Items.Remove(item);
							removedItems.Add(item);
						}
					}
				}

				AttachItemsCollectionChangeNotification();

				if (removedItems.Any())
				{
					OnDeletedComplete(removedItems);
				}
			}
			catch (Exception ex)
			{
				ex.Log("failed to delete items from vm: " + NameId);
			}
		}

		protected virtual void OnDeletedComplete(List<Record> deletedItems)
		{
			ItemsCollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, deletedItems));
		}

		public void UpdateAndWait(IEnumerable<Record> updates)
		{
			UI.Update(() => UpdateInner(updates), "UpdateAndWait");
		}

		public void Update(IEnumerable<Record> updates)
		{
			UI.BeginUpdate(() => UpdateInner(updates), DispatcherPriority.Normal, NameId);
		}

		/// <summary>
		/// Applies each update to the component with the same Id through NotifyOnlyChange, so
		/// nothing is written back. Items that no longer pass Where are collected and removed at
		/// the end. Updates that pass Where go through OnAdded, whose AreSame check skips rows
		/// already present. For example, an edited row whose new values fail the filter leaves
		/// Items, but it stays in the store.
		/// </summary>
		protected virtual void UpdateInner(IEnumerable<Record> updates)
		{
			var needsNotify = false;
			var newItems = new List<Record>();
			// Updated changes existing items and determines whether the items is still valid
			foreach (var item in Items.ToList())
			{
				foreach (var component in item.GetItems())
				{
					var update = updates.FirstOrDefault(x => x.Id == component.Id);
					if (update != null)
					{
						needsNotify = true;
						Log.It("Running notify only change " + component + " in view model" + NameId, () =>
						{
							NotifyOnlyChange(component, () =>
							{
								component.UpdateProperties(update);
							});
						});

						
						// An item with several updated components can be listed more than once;
						// DeleteItems removes it on the first match and finds nothing on the next.
						if (!Where(item))
						{
							newItems.Add(item);
						}
					}
				}
			}

			// Those updates that don't exist in the Items, exist on the Store and satisfy the 'where'
			// should be added and change notification attached

			var updatesShouldBeLocal = updates.Where(Where).ToList();

			if (updatesShouldBeLocal.Any())
			{
				OnAdded(updatesShouldBeLocal);
			}

			DeleteItems(newItems);

			if (needsNotify)
			{
				OnUpdateComplete();
			}
		}

		protected virtual void OnUpdateComplete()
		{

		}

		protected virtual void OnAddedComplete()
		{

		}

		protected virtual void ItemsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			ReconcileItemsWithStore(e);
		}

		/// <summary>
		/// Reacts only to Remove, and only when DisableDatabaseDeletes is false. The deletes run on
		/// a background service task. Only rows with UseActiveRecord set are deleted: the whole
		/// branch under the root, or just the root when DeleteRootOnly is true.
		/// </summary>
		private void ReconcileItemsWithStore(NotifyCollectionChangedEventArgs e)
		{
			if (e.Action != NotifyCollectionChangedAction.Remove ||
				DisableDatabaseDeletes)
			{
				return;
			}

			Task.Factory.StartService(() =>
				{
					var itemsToDelete = new List<Record>();
					var childrenRemoved = e.OldItems.Cast<Record>();
					if (!DeleteRootOnly)
					{
						foreach (var item in childrenRemoved)
						{
							if (item.UseActiveRecord)
							{
								itemsToDelete.AddRange(Store.RetrieveBranch(item.GetRoot()));
							}
						}

						if (itemsToDelete.Count > 0)
						{
							// This is highly problematic in the sense that it is very easy to delete what you really intend to!
							Store.DeleteMany(itemsToDelete.Where(x => !x.IsNull()));
						}
					}
					else
					{
						foreach (var item in childrenRemoved)
						{
							if (item.UseActiveRecord)
							{
								itemsToDelete.Add(item.GetRoot());
							}
						}

						if (itemsToDelete.Count > 0)
						{
							// This is highly problematic in the sense that it is very easy to delete what you really intend to!
							Store.DeleteMany(itemsToDelete.Where(x => !x.IsNull()));
						}
					}

					return childrenRemoved;
				}
			);
		}

		public override string ToString() => Name;

		#region IDisposable

		/// <summary>
		/// Clearing Active makes OnChange ignore further edits; store subscriptions are removed
		/// only by ClearData.
		/// </summary>
		public virtual void Dispose()
		{
			Active = false;
		}

		#endregion

		/// <summary>
		/// PasteCompleted is reached through finally, so the engine leaves paste mode even when the
		/// action throws.
		/// </summary>
		public override void PasteTransaction(Action action)
		{
			try
			{
				if (Engine.IsNotNull())
				{
					Engine.OnPasteApplied();
				}

				Transaction(action);
			}
			finally
			{
				if (Engine.IsNotNull())
				{
					Engine.PasteCompleted();
				}
			}
		}

		/// <summary>
		/// Changes queued during the action are snapshotted together with their current property
		/// values, and the queue is cleared. Registered handlers are then called for each change,
		/// but their results are ignored here. Inside a store transaction the captured values are
		/// written back and each record is saved once. The engine is unsubscribed for this whole
		/// span.
		/// </summary>
		public override void Transaction(Action action)
		{
			try
			{

				inTransaction = true;
				action.Invoke();

			}
			finally
			{
				inTransaction = false;
				// Make copies of all the inner records so we are not dealing with a collection being modified
				var transactionUpdatesCopy = new List<Tuple<Record, PropertyChangedEventArgs>>(transactionUpdates);

				var propertyChanges = new List<Tuple<Record, PropertyChangedEventArgs, object>>();
				foreach (var update in transactionUpdates)
				{
					// fetch all the values while we are in UI land
					// Could this be a problem for complicated objects where instances need to be identical
					// say between different parts of the record so that change notification is sent to both
					var value = update.Item1.GetProperty(update.Item2.PropertyName);
					propertyChanges.Add(Tuple.Create(update.Item1, update.Item2, value));
				}

				transactionUpdates.Clear();

				try
				{
					if (Engine.IsNotNull())
					{
						Engine.UnsubscribeForChanges();
					}

					// First call back to the client so they can choose what to update
					foreach (var sqlUpdate in transactionUpdatesCopy)
					{
						RegisteredChangeHandling(sqlUpdate.Item1, sqlUpdate.Item2);
					}

					Store.BeginTransaction(s =>
					{
						try
						{
							// Deduplicates by Id: two queued edits to one record set both
							// properties but save it once, with the later value winning for the
							// same property.
							var unique = new Dictionary<Guid, Record>();
							foreach (var update in propertyChanges)
							{
								update.Item1.SetProperty(update.Item2.PropertyName, update.Item3);

								// Critical that we do not process the same record twice...
								if (unique.ContainsKey(update.Item1.Id))
								{
									Log.AtDebug("Found dup;licate key in paste");
								}
								unique[update.Item1.Id] = update.Item1;
							}

							s.UpdateMany(unique.Values);
						}
						finally
						{
							if (Engine.IsNotNull())
							{
								Engine.SubscribeForChanges();
							}
						}
					});
				}
				finally
				{
					if (Engine.IsNotNull())
					{
						Engine.SubscribeForChanges();
					}
				}
			}
		}

		/// <summary>
		/// Runs the caller's action in a store transaction. It then reloads the template record by
		/// Id and copies the stored values into the instance through NotifyOnlyChange, so the copy
		/// is not saved again.
		/// </summary>
		public void AddFromTemplate<TTemplate>(TTemplate record, Action action) where TTemplate : Record, new()
		{
			Log.Start("AddFromTemplate");
			UI.Busy(true);

			Store.BeginTransaction(s => action()).ContinueWith(_ =>
			{
				Log.Lap("AddFromTemplate", "Added Tempate " + record.DisplayName, true);
				UI.EndNotBusy();

				Task.Factory.StartAction(() =>
				{
					var view = Store.Single<TTemplate>(record.Id);

					NotifyOnlyChange(record, () => record.UpdateProperties(view));
					UI.Notifier.Notify = StringTable.Get("AddedItems");
				});
			});
		}

		/// <summary>
		/// The new filter applies from the next query, add or update onward; rows already shown are
		/// not filtered again.
		/// </summary>
		public override void SetWhere(Func<Record, string, bool> newWhere)
		{
			where = newWhere;
		}

		/// <summary>
		/// Non-T records return false without touching Hidden. Rejected T records increment Hidden
		/// on every call, including repeated checks of the same record in UpdateInner.
		/// </summary>
		protected bool Where(Record record)
		{
			T record2 = record as T;

			if (record2.IsNull())

			{
				return false;
			}

			var result = where(record2, UserNameId);
			if (!result)
			{
				AddHidden();
			}
			return result;
		}

		/// <summary>
		/// Goes through Set so that bindings see each change to the count.
		/// </summary>
		public int Hidden
		{
			get { return hidden; }
			set { Set(ref hidden, value); }
		}

		public virtual void ResetHidden()
		{
			Hidden = 0;
		}

		public virtual void AddHidden()
		{
			Hidden++;
		}
	}
}
