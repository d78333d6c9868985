/*
 * Keeps a set of child view models ("layouts") and tracks which one is selected, marking the newly
 * selected one Active and the previous one inactive. The layouts come from the setupLayouts
 * callback, which runs each time LoadData runs. When the Edit store exists and a setup callback is
 * given, store events trigger a rebuild. A new database rebuilds at once. Added, updated or
 * deleted records whose runtime type matches a watched sample go through a ResetTask instead. When
 * a where filter is supplied, Layouts is worked out from UnfilteredLayouts on every read and the
 * stored list is ignored.
 */
using Normevex.Core.Client.Helpers;
using Normevex.Core.Extensions;
using Normevex.Core.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Windows.Threading;

namespace Normevex.Core.Client
{
    public class LayoutViewModel : ViewModel
    {
        /// <summary>
        /// When true, LoadData marks every layout Active, not only the selected one.
        /// </summary>
        private readonly bool activateAll;
        /// <summary>
        /// When set, every read of Layouts and FilteredLayouts filters UnfilteredLayouts again, and
        /// values assigned to those two properties are never returned.
        /// </summary>
        private readonly Func<ViewModel, bool> where;
        private readonly Action<LayoutViewModel> setupLayouts;
        /// <summary>
        /// Only the runtime type of each sample record matters; CheckCrudChanged compares types
        /// exactly, so a subclass of a watched type does not match.
        /// </summary>
        private readonly List<Record> refreshOnCrudChanges;

        /// <summary>
        /// Stays null unless the constructor subscribes to the store events, so CheckCrudChanged
        /// only runs when this task exists.
        /// </summary>
        private readonly ResetTask crudChangedIdleTask;
        protected ViewModel selected;

        public LayoutViewModel(bool activateAll = false, Func<ViewModel, bool> where = null, Action<LayoutViewModel> setupLayouts = null, List<Record> refreshOnCrudChanges = null)
        {
            this.activateAll = activateAll;

            Select = new DelegateCommand<ViewModel>(_ => true, ExecuteSelect);

            DefaultView = true;

            this.where = where;
            this.setupLayouts = setupLayouts;
            this.refreshOnCrudChanges = refreshOnCrudChanges;
            // Subscription needs all three: a store dictionary, an Edit entry in it, and a setup
            // callback; without a callback there is nothing to rebuild.
            if (All.AllStores.IsNotNull() && All.AllStores.TryGetValue(Interfaces.Stores.Edit, out var edit) && setupLayouts.IsNotNull())
            {
                // The first action is empty and the second rebuilds the layouts; matching changes
                // call Set on this task rather than rebuilding directly.
                crudChangedIdleTask = new ResetTask(() =>
                {
                },
                    () => RebuildLayouts(), 1000, false);

                edit.NewDatabase += LayoutViewModel_NewDatabase;
                edit.Updated += CheckCrudChanged;
                edit.Deleted += CheckCrudChanged;
                edit.Added += CheckCrudChanged;
            }
        }

        private void CheckCrudChanged(IEnumerable<Record> crud)
        {
            if (refreshOnCrudChanges.IsNull())
            {
                return;
            }

            // Set is called once for every matching pair, so three changed records of a watched
            // type give three Set calls.
            foreach (var criteria in crud)
            {
                foreach (var refresh in refreshOnCrudChanges)
                {
                    if (refresh.GetType() == criteria.GetType())
                    {
                        crudChangedIdleTask.Set();
                    }
                }
            }
        }

        private void LayoutViewModel_NewDatabase()
        {
            RebuildLayouts();
        }

        private void RebuildLayouts()
        {
            LoadData();
            Notify("Layouts");
        }

        /// <summary>
        /// Returns null when no layout has the given NameId; with duplicate ids the first one in
        /// list order wins.
        /// </summary>
        public ViewModel this[string nameId] => Layouts.FirstOrDefault(vm => vm.NameId == nameId);

        // True if there are more than one layout to select from.
        public bool HasMany => Layouts.Count > 1;

        // If this view has add capability.
        public ViewModel Add { get; set; }

        public ViewModel Selected
        {
            get
            {
                return selected;
            }

            set
            {
                // The view-changed command is raised with the previous selection, and only when
                // the new value differs by reference.
                if (value != selected)
                {
                    UI.RaiseCommandHandlers(NormevexCommands.ApplicationViewChanged, selected);
                }

                SetSelected(selected, value);
            }
        }

        private IList<ViewModel> filteredLayouts;
        public IList<ViewModel> FilteredLayouts
        {
            get
            {
                if (where.IsNotNull())
                {
                    // A new list is built on each read, so changes to the returned list are not
                    // kept.
                    return UnfilteredLayouts.Where(where).ToList();
                }

                return filteredLayouts;
            }

            set => filteredLayouts = value;
        }

        private IList<ViewModel> layouts;
        public IList<ViewModel> Layouts
        {
            get
            {
                if (where.IsNotNull())
                {
                    return FilteredLayouts;
                }

                return layouts;
            }

            set => layouts = value;
        }

        public IList<ViewModel> UnfilteredLayouts { get; set; }

        public ICommand Select { get; set; }

        // Select the first by default.
        public bool DefaultView { get; set; }

        public ViewModel Addable { get; set; }

        private bool toggleSelected = false;
        public bool ToggleSelected
        {
            get
            {
                return toggleSelected;
            }

            // The selection is queued through UI.Update at Normal priority. Layouts must be
            // non-empty when that action runs, because First and Last throw on an empty list.
            set
            {
                toggleSelected = value;
                UI.Update(() =>
                {
                    if (toggleSelected)
                    {
                        Selected = Layouts.Last();
                    }
                    else
                    {
                        Selected = Layouts.First();
                    }
                }, priority: DispatcherPriority.Normal);
            }
        }

        /// <summary>
        /// Runs the setup callback first so that Layouts is current. It then picks the first layout
        /// when nothing usable is selected and DefaultView is on, or re-activates the existing
        /// selection. After that it activates Add and, if activateAll is set, every layout.
        /// </summary>
        protected override void LoadData()
        {
            setupLayouts?.Invoke(this);

            if (Selected.IsNull() || Selected.UserNameId == string.Empty)
            {
                if (DefaultView)
                {
                    // Layouts[0] throws if the setup produced no layouts.
                    Selected = Layouts[0];
                    Selected.Active = true;
                }
            }
            else
            {
                Selected.Active = true;
            }

            if (Add.IsNotNull())
            {
                Add.Active = true;
            }

            if (activateAll)
            {
                foreach (var layout in Layouts)
                {
                    layout.Active = true;
                }
            }
        }

        /// <summary>
        /// Sets Active even when there is only one layout, which SetSelected alone would skip.
        /// </summary>
        public void ExecuteSelect(ViewModel model)
        {
            Selected = model;
            Selected.Active = true;
        }

        /// <summary>
        /// Deactivates everything but leaves the selected field as it is, so a later LoadData
        /// re-activates the same selection.
        /// </summary>
        protected override void ClearData()
        {
            if (Add.IsNotNull())
            {
                Add.Active = false;
            }

            Layouts.Each(x => x.Active = false);
        }

        // Set the current View selected.
        private void SetSelected(ViewModel old, ViewModel current)
        {
            // Selecting the current value again raises no Change notification and leaves Active
            // flags untouched.
            if (old.IsNotNull() && old.Equals(current))
            {
                return;
            }

            if (old != null)
            {
                old.Active = false;
            }

            // With a single layout, the new selection is not activated here; LoadData or
            // ExecuteSelect activates it.
            if (Layouts.Count > 1)
            {
                current.Active = true;
            }

            selected = current;
            Change("Selected");
        }
    }
}
