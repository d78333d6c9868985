/*
 * Extends ObservableCollection with range operations that edit the underlying Items list directly
 * and then raise a single change event for the whole batch. The collection keeps its own
 * subscriber list in place of the base event. OnCollectionChanged queues each handler through
 * UI.Update at Normal priority. A handler that belongs to a CollectionView is not called with the
 * event arguments; the view is refreshed instead and an "Item[]" property change is raised. Errors
 * while dispatching to one handler are logged so the remaining handlers still run.
 */
using Normevex.Core.Extensions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using System.Windows.Threading;

namespace Normevex.Core.Client
{
    public class ManualObservableCollection<T> : ObservableCollection<T>
    {
        /// <summary>
        /// Holds every subscriber, because the overridden event stores handlers here and never
        /// passes them to the base event.
        /// </summary>
        private readonly List<NotifyCollectionChangedEventHandler> myCollectionChanged = new List<NotifyCollectionChangedEventHandler>();

        public ManualObservableCollection()
        {
        }

        public ManualObservableCollection(IEnumerable<T> collection)
            : base(collection)
        {
        }

        /// <summary>
        /// The input is copied to a list first so it is enumerated only once. Empty input raises no
        /// event. With 3 existing items and 2 added, one Add event reports both items at index 3.
        /// </summary>
        public void AddRange(IEnumerable<T> collection)
        {
            if (collection == null)
            {
                throw new ArgumentNullException("collection");
            }

            List<T> itemsToAdd = collection.ToList();
            if (!itemsToAdd.Any())
            {
                return;
            }

            int listIndex = Count;
            foreach (var item in itemsToAdd)
            {
                Items.Add(item);
            }

            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, itemsToAdd, listIndex));
        }

        /// <summary>
        /// Removes everything from startIndex to the end, appends newItems, and reports one Replace
        /// event. For [a,b,c,d] with startIndex 2 and [x], the result is [a,b,x] with old items
        /// [c,d]. A startIndex at or past Count removes nothing.
        /// </summary>
        public void ReplaceRangeFrom(int startIndex, List<T> newItems)
        {
            if (newItems == null)
            {
                throw new ArgumentNullException("newItems");
            }

            List<T> oldItems = new List<T>();
            var i = startIndex;
            while (i < Items.Count)
            {
                oldItems.Add(Items[i]);
                Items.RemoveAt(i);
            }

            foreach (T item in newItems)
            {
                Items.Add(item);
            }

            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, newItems, oldItems, startIndex));
        }

        /// <summary>
        /// Raises Reset so that listeners re-read the whole collection.
        /// </summary>
        public void ReplaceRange(IEnumerable<T> collection)
        {
            ReplaceRangeQuietly(collection);
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        /// <summary>
        /// Raises no event; callers must notify listeners themselves. A null input throws before
        /// anything is cleared.
        /// </summary>
        public void ReplaceRangeQuietly(IEnumerable<T> collection)
        {
            if (collection == null)
            {
                throw new ArgumentNullException("collection");
            }

            Items.Clear();
            foreach (var item in collection)
            {
                Items.Add(item);
            }
        }

        /// <summary>
        /// Removes the first occurrence of each given item and reports only the ones actually
        /// found. The Remove event carries no index.
        /// </summary>
        public void RemoveRange(IEnumerable<T> collection)
        {
            if (collection == null)
            {
                throw new ArgumentNullException("collection");
            }

            List<T> itemsRemoved = new List<T>();
            foreach (T item in collection)
            {
                if (Items.Remove(item))
                {
                    itemsRemoved.Add(item);
                }
            }

            if (itemsRemoved.Any())
            {
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, itemsRemoved));
            }
        }

        /// <summary>
        /// Set-based: this removes items not in the target and appends target items not yet
        /// present, without reordering. The target is enumerated several times. A new item listed
        /// twice in the target is added twice, because newItems is computed before any adding.
        /// </summary>
        public void Update(IEnumerable<T> collection)
        {
            var removeItems = this.Where(x => !collection.Contains(x)).ToList();
            RemoveRange(removeItems);

            var newItems = collection.Where(x => !Contains(x)).ToList();
            AddRange(newItems);
        }

        /// <summary>
        /// After the set-based update, order differences are fixed by clearing and re-adding
        /// everything, which raises one Reset notice.
        /// </summary>
        public void UpdateAllChanges(IEnumerable<T> collection)
        {
            Update(collection);
            if (!collection.SequenceEqual(Items))
            {
                ReplaceRange(collection);
            }
        }

        public override event NotifyCollectionChangedEventHandler CollectionChanged
        {
            add
            {
                myCollectionChanged.Add(value);
            }

            remove
            {
                myCollectionChanged.Remove(value);
            }
        }

        /// <summary>
        /// Dispatches to a snapshot of the handler list, so handlers added or removed during
        /// dispatch do not affect this round.
        /// </summary>
        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            var handlers = myCollectionChanged?.ToList();
            handlers?.ForEach(handler =>
            {
                try
                {
                    var target = handler.Target;
                    // For a collection view, the event arguments are dropped and the view re-reads
                    // the whole collection on Refresh.
                    if (target is CollectionView view)
                    {
                        UI.Update(() =>
                        {
                            view.Refresh();
                            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
                        }, priority: DispatcherPriority.Normal);
                    }
                    else
                    { 
                        UI.Update(() => handler(this, e), priority: DispatcherPriority.Normal);
                    }
                }
                catch (Exception ex)
                {
                    ex.Log("Failed to update collection");
                }
            });
        }
    }
}
