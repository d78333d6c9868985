/*
 * Edits ScaleType records. The list is ordered by plot type and then display name, and a unit
 * change is copied to every scale type in the same unit set. A CollectionViewSource found at load
 * hides NoPlot and deprecated types, and the expanded state of each plot type group is tracked.
 * Bulk unit and range updates are applied from name-keyed maps. The internalChange flag is shared
 * between the change handler and BulkUpdate. It stops unit copying from starting again while
 * copying is already under way, and it decides whether Minimum and Maximum changes report true.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.Core.Client.ViewModels
{
    public class ScaleTypePreferenceViewModel : ViewModel<ScaleType>
    {
        /// <summary>
        /// True only while unit copying or BulkUpdate is running; both reset it in a finally block.
        /// </summary>
        private bool internalChange;
        /// <summary>
        /// Set in OnLoaded and read on application exit; it stays null if the resource was not
        /// found.
        /// </summary>
        private CollectionViewSource itemsViewSource;

        /// <summary>
        /// Excluded only from DistinctScaleTypes; these records remain in Items.
        /// </summary>
        private readonly Guid<ScaleType>[] legacyScaleTypes =
        {
            ScaleType.CompressorMapRcId,
            ScaleType.CompressorMapQ2ReducedId
        };

        // sort scale types by a numeric value first in order to render results in a
        // particular order and then sort alphabetically by scale type name
        private static readonly Dictionary<PlotTypes, int> PlotTypeOrdering =
            new Dictionary<PlotTypes, int>
            {
                {PlotTypes.Trend, 0},
                {PlotTypes.OrbitTimeBase, 1},
                {PlotTypes.Bode, 2},
                {PlotTypes.Polar, 3},
                {PlotTypes.ShaftCenterline, 4},
                {PlotTypes.Spectrum, 5},
                {PlotTypes.Waterfall, 6},
                {PlotTypes.Cascade, 7},
                {PlotTypes.AirGap, 8},
                {PlotTypes.RecipCrankAngle, 9},
                {PlotTypes.RecipDisplacedVolume, 10},
                {PlotTypes.RecipRodPosition, 11},
                {PlotTypes.CompressorMap, 12}
            };

        /// <summary>
        /// The view filter hides these IDs, and IsDeprecatedScaleType exposes the same check.
        /// </summary>
        private static readonly Guid<ScaleType>[] DeprecatedScaleTypes =
        {
            ScaleType.DisplacedVolumeDisplacementId,
            ScaleType.DisplacedVolumeAccelerationId,
            ScaleType.DisplacedVolumeVelocityId,
            ScaleType.DisplacedVolumeForceId,
            ScaleType.DisplacedVolumePositionId
        };

        /// <summary>
        /// A key appears only after its group is first expanded or collapsed, so a missing key
        /// means the group was never toggled.
        /// </summary>
        [UsedImplicitly]
        public Dictionary<PlotTypes, bool> SelectedPlotTypeGroups { get; } = new Dictionary<PlotTypes, bool>();

        public ScaleTypePreferenceViewModel(string nameId, IStore store, bool showBusyOnViewLoad,
                                            IValidationEngine engine = null, Func<ScaleType, string, bool> where = null)
        : base(nameId, new ScaleType(), store, showBusyOnViewLoad, engine, where, false)
        {
            OnLoadedCommand = new DelegateCommand<FrameworkElement>(OnLoaded);
            OnGroupExpandedCommand = new DelegateCommand<PlotTypes>(OnGroupExpanded);
            OnGroupCollapsedCommand = new DelegateCommand<PlotTypes>(OnGroupCollapsed);

            // The sort key is a two-digit order plus the name: Bode "Amplitude" gives
            // "02_Amplitude". An unmapped plot type gives "2147483647_…", which sorts after every
            // mapped prefix "00"–"12" because its first digit 2 is greater. A non-ScaleType record
            // gets "" and sorts first.
            OrderBy = record =>
            {
                var scaleType = record as ScaleType;
                if (scaleType == null)
                {
                    return string.Empty;
                }
                if (!PlotTypeOrdering.TryGetValue(scaleType.PlotTypes, out var order))
                {
                    // if we did not find this enum value, order it last
                    order = int.MaxValue;
                }
                var formattedOrder = order.ToString("D2");
                var scaleTypeName = scaleType.DisplayName;
                return $"{formattedOrder}_{scaleTypeName}";
            };

            RegisterChangeHandler(typeof(ScaleType), OnScaleTypeChanged);
        }

        private bool OnScaleTypeChanged(Record record, PropertyChangedEventArgs eventArgs)
        {
            var source = record as ScaleType;
            if (source == null) return false;

            switch (eventArgs.PropertyName)
            {
                // A unit change on one scale type copies UnitId and SpectrumSubUnitId to every
                // item with the same UnitSetId, the source included, and then stores them all. The
                // flag stops those assignments from starting the copy again.
                case nameof(source.Unit):
                case nameof(source.UnitId):
                case nameof(source.SpectrumSubUnitId):
                case nameof(source.SpectrumSubUnit):
                case nameof(source.SafeSpectrumSubUnit):
                    if (!internalChange)
                    {
                        internalChange = true;
                        try
                        {
                            var matches = Items.OfType<ScaleType>()
                                               .Where(item => item.UnitSetId == source.UnitSetId).ToList();
                            foreach (var match in matches)
                            {
                                match.UnitId = source.UnitId;
                                match.SpectrumSubUnitId = source.SpectrumSubUnitId;
                            }

                            Store.UpdateMany(matches);
                        }
                        finally
                        {
                            internalChange = false;
                        }
                    }

                    // True for unit properties whether or not copying ran.
                    return true;

                case nameof(source.Maximum):
                case nameof(source.Minimum):
                    // Reports true only while internalChange is set, such as during BulkUpdate.
                    return internalChange;

                default:
                    return false;
            }
        }

        public ICommand OnLoadedCommand { get; }

        [UsedImplicitly]
        public ICommand OnGroupExpandedCommand { get; }

        [UsedImplicitly]
        public ICommand OnGroupCollapsedCommand { get; }

        /// <summary>
        /// Recomputed on each read; DistinctBy keeps the first item in Items order for each
        /// DisplayName.
        /// </summary>
        public IEnumerable<ScaleType> DistinctScaleTypes =>
            Items.OfType<ScaleType>()
                 .Where(x => !legacyScaleTypes.Contains(Guid<ScaleType>.FromRaw(x.Id)))
                 .DistinctBy(item => item.DisplayName)
                 .ToList();

        private void OnLoaded(FrameworkElement obj)
        {
            if (obj == null) return;

            itemsViewSource = obj.TryFindResource("ScaleViewSource") as CollectionViewSource;

            if (itemsViewSource != null)
            {
                // Removing before adding keeps repeated loads from attaching the handler twice;
                // the exit hook is attached only when the resource exists.
                itemsViewSource.Filter -= ItemsViewSource_Filter;
                itemsViewSource.Filter += ItemsViewSource_Filter;

                if (Application.Current != null)
                {
                    Application.Current.Exit -= CurrentOnExit;
                    Application.Current.Exit += CurrentOnExit;
                }
            }
        }

        private void OnGroupExpanded(PlotTypes plotType)
        {
            this.SelectedPlotTypeGroups[plotType] = true;
            Notify(nameof(SelectedPlotTypeGroups));
        }

        private void OnGroupCollapsed(PlotTypes plotType)
        {
            this.SelectedPlotTypeGroups[plotType] = false;
            Notify(nameof(SelectedPlotTypeGroups));
        }

        /// <summary>
        /// Static, so the view comes from sender. Pending edits are committed before the item is
        /// judged. Items that are not ScaleType keep the default Accepted value of true.
        /// </summary>
        private static void ItemsViewSource_Filter(object sender, FilterEventArgs e)
        {
            var scaleViewSource = sender as CollectionViewSource;
            if (scaleViewSource == null) return;

            CommitPendingCollectionViewChanges(scaleViewSource.View);

            var item = e.Item as ScaleType;
            if (item != null)
            {
                e.Accepted = item.PlotTypes != PlotTypes.NoPlot && !IsDeprecatedScaleType(Guid<ScaleType>.FromRaw(item.Id));
            }
        }

        public static bool IsDeprecatedScaleType(Guid<ScaleType> scaleTypeId)
        {
            return DeprecatedScaleTypes.Contains(scaleTypeId);
        }

        private void CurrentOnExit(object sender, ExitEventArgs e)
        {
            if (itemsViewSource != null)
            {
                // Commits any open edit and then clears grouping on exit.
                CommitPendingCollectionViewChanges(itemsViewSource.View);
                itemsViewSource.GroupDescriptions.Clear();
            }
        }

        /// <summary>
        /// Only a ListCollectionView is handled; commit failures are logged and swallowed.
        /// </summary>
        private static void CommitPendingCollectionViewChanges(ICollectionView viewSource)
        {
            var listCollectionView = viewSource as ListCollectionView;
            if (listCollectionView == null)
            {
                return;
            }

            try
            {
                if (listCollectionView.IsEditingItem)
                {
                    listCollectionView.CommitEdit();
                }

                if (listCollectionView.IsAddingNew)
                {
                    listCollectionView.CommitNew();
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to commit pending collection view changes");
            }
        }

        public void BulkUpdate(IDictionary<string, Guid> newUnits, IDictionary<string, Tuple<float, float>> newRanges)
        {
            // Reads every scale type from the Store, not from the filtered Items.
            var scaleTypes = this.Store.All(new ScaleType()).ToArray();
            try
            {
                internalChange = true;
                scaleTypes.Each(x =>
                                {
                                    string name = x.Name;

                                    // Only the range lookup uses this renamed key: an AirGap
                                    // "Position" looks up "Position_AirGap" in newRanges, but
                                    // "Position" in newUnits.
                                    if (x.PlotTypes == PlotTypes.AirGap && x.Name == "Position") name = $"{x.Name}_AirGap";

                                    // A missing range skips the whole item, so its unit is not
                                    // updated either.
                                    if (!newRanges.TryGetValue(name, out var scaleRange))
                                    {
                                        Log.AtDebug($"newRanges map does not contain {name}");
                                        return;
                                    }

                                    // CrankAngleGaugePressure need positive min values for its negative axis
                                    x.Minimum = x.PlotTypes ==  PlotTypes.RecipCrankAngle && x.Id != ScaleType.CrankAngleGaugePressureId ? -scaleRange.Item2 : scaleRange.Item1;
                                    x.Maximum = scaleRange.Item2;

                                    string unitKey = x.Name;
                                    if (!newUnits.TryGetValue(unitKey, out var unitId))
                                    {
                                        Log.AtDebug($"newUnits map does not contain {unitKey}");
                                        return;
                                    }

                                    x.UnitId = unitId;
                                });
            }
            finally
            {
                internalChange = false;
            }
            // The store update runs after the flag is reset, and the items collection is refreshed
            // afterwards.
            this.Store.UpdateMany(scaleTypes);
            UpdateItemsCollection();
        }
    }
}
