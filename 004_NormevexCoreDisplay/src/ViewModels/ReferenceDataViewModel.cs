/*
 * Shows top-level reference data records for the assets tied to a location store, and gives each
 * record a speed read from time-series data. The view model keeps only records with no parent
 * whose asset is in its current asset list, and orders them by dynamic timestamp. When the
 * location store adds or updates records, the asset list is rebuilt, and the view restarts if the
 * set of assets changed. Speed comes from the speed reference ID attribute of the first Gear
 * element under the record's asset that has one. That ID is used to fetch one recorded value at
 * the record's timestamp. The lookup runs on a background task after loading and for each newly
 * added record, and the result is assigned through the UI dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Threading;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Service;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Services;

namespace Normevex.CoreDisplay.ViewModels
{
    public class ReferenceSlowRollConverter : IMultiValueConverter
    {
        /// <summary>
        /// Multiplies the bound value by the converter parameter, so a value of 1500 and a
        /// parameter of 0.5 give 750.0. Any conversion failure is logged and 0 is returned, so the
        /// binding shows zero instead of throwing.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            double dResult = 0;

            try
            {
                var speed = System.Convert.ToDouble(value);
                var period = System.Convert.ToDouble(parameter);
                dResult = speed * period;
            }
            catch (Exception e)
            {
                e.Log("Multiply failed", "");
            }

            return dResult;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return Binding.DoNothing;
        }

        /// <summary>
        /// Expects a field name in values[0] and a ReferenceDataName in values[1], and reads that
        /// field at dynamic time. With fewer than two values, or with values of other types, it
        /// returns an empty string.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (values.Length > 1)
            {
                if (values[0] is string && values[1] is ReferenceDataName)
                {
                    string field = (string) values[0];

                    var refData = (ReferenceDataName) values[1];
                    return refData[field, TimeSources.Dynamic];
                }
            }

            return String.Empty;
        }
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }

    public class ReferenceDataViewModel : ViewModel<ReferenceDataRecordView>
    {
        private IProvider provider;
        private IStore locationStore;
        private IDataStore dataStore;
        /// <summary>
        /// Holds the assets of the current context. The where filter reads this list, and both
        /// LoadData and UpdateContext replace it.
        /// </summary>
        private IList<Location> AssetList = new List<Location>();

        public ReferenceDataViewModel(IStore store, IStore locStore, string nameId, IProvider provider, IDataStore dataStore)
            : base(nameId, store, false, null, v => true)
        {
            this.provider = provider;
            this.locationStore = locStore;
            this.dataStore = dataStore;

            EnableEditsAndUpdates = true;
            EnableDeletes = true;
            EnableAdds = true;

            where = WhereIsParentReferenceData;

            // The round-trip "o" format gives strings whose lexical order matches time order when
            // the timestamps share the same kind.
            this.OrderBy = i => (i as ReferenceDataRecordView).RefData.DynamicTimestamp.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
            
            // Added and Updated both lead to UpdateContext, which re-evaluates the asset list.
            // Without a location store, no subscription is made and AssetList stays empty.
            if(locationStore.IsNotNull())
            { 
                locationStore.Added += UpdateContext;
                locationStore.Updated += UpdateContext;
            }
        }

        /// <summary>
        /// Loads the speed of each loaded reference at start up.
        /// </summary>
        protected override void OnItemsLoaded()
        {
            base.OnItemsLoaded();

            // Items are copied to a list before the task starts, so the background loop does not
            // enumerate the live collection.
            var toUpdate = this.Items.ToList();
            Task.Factory.StartAction
            (
                () =>
                {
                    foreach (var i in toUpdate)
                    {
                        var refDataView = i as ReferenceDataRecordView;
                        UpdateSpeed(refDataView);
                    }
                },
                ""
            );
        }

        /// <summary>
        /// Loads the speed when a new reference is captured.
        /// </summary>
        protected override void OnAdded(IEnumerable<Record> added)
        {
            base.OnAdded(added);

            // Only ReferenceDataRecordView instances are considered, and a speed is looked up only
            // for records that passed the filter and are present in Items by Id.
            var addedRefs = added.Where(a => a is ReferenceDataRecordView).ToList().ConvertAll(a => a as ReferenceDataRecordView);

            foreach (var refDataView in addedRefs)
            {
                if (Items.Any(i => i.Id == refDataView.Id))
                {
                    UpdateSpeed(refDataView);
                }
            }
        }

        protected override void OnUpdateComplete()
        {
            base.OnUpdateComplete();

            // Invalidates every item after an update, which requires every item to be a
            // ReferenceDataRecordView.
            foreach (var i in Items)
            {
                var refDataView = i as ReferenceDataRecordView;
                refDataView.Invalidate();
            }
        }

        private void UpdateSpeed(ReferenceDataRecordView refDataView)
        {
            // If the view, the data store or the reference data is missing, or no speed ID is
            // found, Speed is left unchanged. A found ID with no recorded value sets Speed to -1.
            if (refDataView.IsNotNull() && dataStore.IsNotNull() && refDataView.RefData.IsNotNull())
            {
                var speedId = GetSpeedId(refDataView.RefData);

                if (speedId != Guid.Empty)
                {
                    var speedValue = GetSpeedValue(speedId, refDataView.RefData);

                    // The assignment goes through the UI dispatcher because this method is called
                    // from a background task after loading.
                    UI.Update
                    (
                        () =>
                        {
                            refDataView.Speed = speedValue;
                        },
                        "",
                        DispatcherPriority.Normal
                    );
                }
            }
        }

        //Returns true if the refData is the parent and belongs to one of the context assets
        private bool WhereIsParentReferenceData(ReferenceDataRecordView refDataView, string alias)
        {
            // Accepts only records with no parent whose AssetId appears in AssetList. While
            // AssetList is empty, nothing passes.
            return 
                    refDataView.RefData.IsNotNull() 
                && refDataView.RefData.ParentId == Guid.Empty 
                && AssetList.Any(ass => ass.AssetId == refDataView.RefData.AssetId);
        }

        protected override void LoadData()
        {
            // AssetList is refreshed before base.LoadData, so the where filter works against the
            // current assets.
            if (locationStore.IsNotNull())
            {
                //Get Assets for Store
                AssetList = GetContextAssets();
            }

            base.LoadData();
        }

        private IList<Location> GetContextAssets()
        {
            return BaseEventService.FindAssetsForSelectedPoints(locationStore, provider);
        }

        private void UpdateContext(IEnumerable<Record> added)
        {
            var updatedList = GetContextAssets();

            //If either list don't have the same number of items OR the lists don't contain the same items
            if 
            (
                    AssetList.Count != updatedList.Count 
                || !AssetList.All(pa => updatedList.Any(upa => upa.AssetId == pa.AssetId && upa.DBType == pa.DBType))
            )
            {
                AssetList = updatedList.ToList().ConvertAll(ass => ass.Clone<Location>());
                // Restart is called only when the asset set differs, which avoids reloading on
                // every location store event.
                this.Restart();
            }

        }

        private Guid GetSpeedId(ReferenceData refData)
        {
            Guid speedId = Guid.Empty;
            // Gear elements are checked in the order the provider returns them, and the speed
            // reference ID attribute is read at the current server time. The first value that is
            // neither null nor Guid.Empty wins, and the cast requires it to be a boxed Guid.
            // Guid.Empty is returned when no element has one.
            var assets = provider.GetElements(refData.AssetId, NormevexAFElementType.Gear);

            foreach (var element in assets)
            {
                object speedVal = provider.GetAttributeValue(element.AssetId, "Speed Reference ID", provider.GetServerTime(), null, false, null);
                if (speedVal.IsNotNull() && !speedVal.Equals(Guid.Empty))
                {
                    speedId = (Guid)speedVal;
                    break;
                }
            }

            return speedId;
        }

        //Gets the speed value
        private float GetSpeedValue(Guid speedId, ReferenceData refData)
        {
            // -1 marks that no speed value was found.
            float speedValue = -1;

            IEnumerable<IList<TimeSeriesData>> data = null;
            // A temporary time service is set to Exact mode with a zero-width range at the
            // record's dynamic timestamp, so the request targets that single instant. It is
            // disposed once GetData returns.
            using (var packagingTimeModeService = new TimeAndModeService(
                TimeSources.Dynamic, provider, null, null, null, null, "TempTimeService", null))
            {
                // create time range for data request
                packagingTimeModeService.SetTimeAndMode(refData.DynamicTimestamp, Range<DateTime>.Create(refData.DynamicTimestamp, refData.DynamicTimestamp), TimeSeriesMode.Exact);

                // A single subscriber is requested for the speed ID, using recorded data
                // retrieval.
                data = dataStore.GetData(
                    Guid.NewGuid(),
                    new List<SubscriberPreferences>
                    {
                        new SubscriberPreferences(speedId,
                            "",
                            "",
                            Guid.Empty,
                            DataReference.HasValue,
                            Guid.Empty, (int)TimeSources.Dynamic, string.Empty)
                    },
                    new List<ITimeService> { packagingTimeModeService }, 1, 1, DataRetrievalAlgorithm.Recorded);
            }

            // Takes the first non-empty series, then its first entry with points, then its first
            // non-null point. That point's DataValue is converted to float, so 1480.5 becomes
            // 1480.5f. Any missing level leaves -1.
            if (data.IsNotNull())
            {
                var toProcess = data.FirstOrDefault(x => x.IsNotNull() && x.Count > 0);
                if (toProcess.IsNotNull() && toProcess.Count > 0)
                {
                    var dataPoint = toProcess.FirstOrDefault(x => x.IsNotNull() && x.Points.IsNotNull() && x.Points.Count > 0);
                    if (dataPoint.IsNotNull() && dataPoint.Points.IsNotNull() && dataPoint.Points.Count > 0)
                    {
                        var dataVal = dataPoint.Points.FirstOrDefault(x => x.IsNotNull());
                        if (dataVal.IsNotNull())
                            speedValue = System.Convert.ToSingle(dataVal.DataValue);
                    }
                }
            }

            return speedValue;
        }
    }
}
