/*
 * Filters fast-trend records through per-measurement exception-deviation settings; records of
 * measurements without a setting pass through unchanged. Initialize builds a settings map from the
 * configuration's measurements, plus a tracker map in adaptive mode, and swaps them in under
 * _lock. Every processing call first checks an initialization precondition and returns its input
 * untouched while IsActive is false. For each record, the transient detector is fed and queried
 * under that same lock, the tracker's current deviation is copied onto the setting, and the
 * setting then evaluates the record's values. Start subscribes to configuration events, which
 * rerun Initialize on a background task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Normevex.Core;
using Normevex.Core.Adaptive;
using Normevex.Core.Collection;
using Normevex.Core.Domain;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Service;
namespace Setpoint.Core.Service
{
    public class ExceptionDeviationService : IExceptionDeviationService
    {
        private const long TicksToAssociateAmpPhase = 1000L;

        private Dictionary<Guid, IExceptionDeviation> exceptionMap;
        /// <summary>
        /// One tracker per measurement. It stays null until Initialize runs in adaptive mode, which
        /// is why lookups check it before use.
        /// </summary>
        private Dictionary<Guid, ExceptionDeviationTracker> exceptionTrackerMap;
        private readonly ISetpointRackRecord rackConfig;
        private readonly ISetpointRackRecordEvents rackConfigEvents;
        private readonly IExceptionDeviationHelper exDevHelper;
        /// <summary>
        /// Kept from the last Initialize call so that a configuration event can rebuild the maps in
        /// the same mode.
        /// </summary>
        private bool isAdaptive;
        private readonly ITransientService transientDetectionService;
        private readonly object _lock = new object();
        private readonly string nameId;

        private bool isInitialized;
        
        public ExceptionDeviationService(ISetpointRackRecord rackConfig,
            ISetpointRackRecordEvents rackConfigEvents,
            IExceptionDeviationHelper exDevHelper,
            ITransientDetection transientDetector,
            string nameId)
        {
            this.rackConfig = rackConfig;
            this.rackConfigEvents = rackConfigEvents;
            this.exDevHelper = exDevHelper;
            transientDetectionService = new TransientService(transientDetector, nameId);
            IsActive = false;
            this.nameId = nameId;
            // Defaults of one minute and 60 samples per minute. They are read only when Initialize
            // creates trackers, so a change made later takes effect at the next Initialize.
            AdaptiveRecalculationRateInMinutes = 1;
            AdaptiveTargetSamplesPerMinute = 60;
        }

        public bool IsActive { get; set; }
        public int AdaptiveRecalculationRateInMinutes { get; set; }
        public int AdaptiveTargetSamplesPerMinute { get; set; }

        public void Start()
        {
            // Without an events source, the maps are rebuilt only when Initialize is called
            // directly.
            if (rackConfigEvents.IsNotNull())
            {
                rackConfigEvents.NewConfigurationEvent += RackNewConfiguration;
            }
        }

        public bool IsTransient(Guid measId)
        {
            PreconditionExtensions.Throws<InvalidOperationException>(!isInitialized, "Must be initialized before calling IsTransient");
            var isTransient = false;
            // While inactive, the detector is never queried and every measurement counts as not
            // transient.
            if (IsActive)
            {
                lock (_lock)
                {
                    isTransient = transientDetectionService.IsTransient(measId);
                }
            }
            return isTransient;
        }

        public IList<Record> ProcessAllData(IList<Record> allData)
        {
            PreconditionExtensions.Throws<InvalidOperationException>(!isInitialized, "Must be initialized before calling ProcessAllData");
            if (!IsActive)
            {
                return allData;
            }

            // Separate out the fast trend data for processing
            IList<IFastTrend> fastTrendData = new List<IFastTrend>();
            // Records that are not IFastTrend keep their input order and bypass exception
            // deviation.
            IList<Record> dataIn = new List<Record>();
            foreach (var d in allData)
            {
                var isFastTrendData = d as IFastTrend;
                if (isFastTrendData != null)
                {
                    fastTrendData.Add(isFastTrendData);
                    continue;
                }

                dataIn.Add(d);
            }

            // processing
            if (fastTrendData.Any())
            {
                var dataOut = ProcessFastTrendData(fastTrendData);
                dataIn.Append(dataOut.ToList().ConvertAll(ft => ft as Record));
            }

            return dataIn;
        }

        public IList<IFastTrend> ProcessFastTrendData(IList<IFastTrend> dataIn)
        {
            PreconditionExtensions.Throws<InvalidOperationException>(!isInitialized, "Must be initialized before calling ProcessFastTrendData");
            // exceptionMap is null when Initialize ran while inactive, so data passes through
            // until a later Initialize or SetMeasurementException creates it.
            if (exceptionMap.IsNull() || !IsActive)
            {
                return dataIn;
            }

            IList<IFastTrend> fastTrendDataIn = new List<IFastTrend>();
            dataIn.Each(d => fastTrendDataIn.Add(d));

            IList<IFastTrend> workingData = ProcessFastTrendExceptionDeviation(fastTrendDataIn);
            var dataOut = new List<IFastTrend>();
            dataOut.Append(workingData);
            return dataOut;
        }

        private IList<IFastTrend> ProcessFastTrendExceptionDeviation(IList<IFastTrend> dataIn)
        {
            IList<IFastTrend> workingData = new List<IFastTrend>();
            foreach (var data in dataIn)
            {
                IExceptionDeviation measExcDev;
                ExceptionDeviationTracker measExcDevTracker = null;
                bool isTransient;
                lock (_lock)
                {
                    exceptionMap.TryGetValue(data.Id, out measExcDev);
                    if (exceptionTrackerMap.IsNotNull())
                    {
                        exceptionTrackerMap.TryGetValue(data.Id, out measExcDevTracker);
                    }
                    // The record is fed to the detector before the query so the current sample
                    // counts toward the transient decision. Both steps hold the lock that
                    // Initialize takes when it replaces the detector's configuration.
                    transientDetectionService.ProcessData(new List<IFastTrend> { data });
                    isTransient = transientDetectionService.IsTransient(data.Id);
                }

                if (measExcDevTracker.IsNotNull() && measExcDev.IsNotNull())
                {
                    // In adaptive mode the tracker's current deviation replaces the setting's own
                    // value before each record. A value set through SetMeasurementException is
                    // therefore overwritten here for any measurement that has a tracker.
                    measExcDev.ExceptionDeviation = measExcDevTracker.CurrentExceptionDeviation;
                }

                var fastTrendData = PerformExceptionDeviation(data, measExcDev, isTransient);
                if (measExcDevTracker.IsNotNull())
                {
                    // Once filtering is done, the tracker is handed the raw record, the filtered
                    // result and the transient flag.
                    measExcDevTracker.ProcessData(data, fastTrendData, isTransient);
                }

                // Records whose values were all filtered out are dropped rather than passed on
                // empty.
                if (fastTrendData.Count > 0)
                {
                    workingData.Add(fastTrendData);
                }
            }
            return workingData;
        }

        public FastTrendList ProcessNow(FastTrendList ftList)
        {
            PreconditionExtensions.Throws<InvalidOperationException>(!isInitialized, "Must be initialized before calling ProcessNow");
            if (exceptionMap.IsNull() || !IsActive || ftList.Count == 0)
            {
                return ftList;
            }

            IList<IFastTrend> workingData = new List<IFastTrend>();
            IExceptionDeviation measExcDev;
            bool isTransient;
            lock (_lock)
            {
                // The whole list is treated as one measurement: the id, the setting and the
                // transient state all come from its first record.
                var id = ftList.First().Id;
                exceptionMap.TryGetValue(id, out measExcDev);
                transientDetectionService.ProcessData(ftList);
                isTransient = transientDetectionService.IsTransient(id);
            }

            // Unlike the streaming path, a measurement without a setting yields an empty list here
            // instead of its input.
            if (measExcDev.IsNotNull())
            {
                // Clearing the stored exception and previous values makes evaluation start fresh
                // for this batch. The setting object is shared with streaming processing, so later
                // streamed records of this measurement also start from the cleared values.
                measExcDev.ExceptionValue = null;
                measExcDev.PreviousValue = null;
                foreach (var data in ftList)
                {
                    var fastTrendData = PerformExceptionDeviation(data, measExcDev, isTransient);
                    if (fastTrendData.Count > 0)
                    {
                        workingData.Add(fastTrendData);
                    }
                }
            }
            return new FastTrendList(workingData);
        }

        private IFastTrend PerformExceptionDeviation(IFastTrend dataIn, IExceptionDeviation excDevSetting, bool isTransient)
        {
            IFastTrend dataOut;
            if (excDevSetting.IsNotNull())
            {
                IList<NormevexValue> normevexValues = new List<NormevexValue>();
                foreach (var record in dataIn.GetAll())
                {
                    // EvaluateExceptionData adds the values it keeps to normevexValues; the flag
                    // it receives is the inverse of the transient state. With no setting, the
                    // input object itself is returned.
                    excDevSetting.EvaluateExceptionData(!isTransient, normevexValues, record);
                }
                dataOut = new FastTrendData(dataIn.Id, normevexValues);
            }
            else
            {
                dataOut = dataIn;
            }
            return dataOut;
        }

        private void RackNewConfiguration()
        {
            // Rebuilding runs on a background task so the event raiser is not blocked; any
            // exception is logged instead of escaping the task.
            Task.Factory.StartAction(() =>
            {
                try
                {
                    Log.AtInfo("ExceptionDeviationService::New Configuration::" + nameId);
                    if (exDevHelper.IsNotNull())
                    {
                        var configList = rackConfig.GetConfig();
                        // Reuses the adaptive mode from the last Initialize call.
                        Initialize(configList, isAdaptive);
                    }
                }
                catch (Exception e)
                {
                    e.Log("ExceptionDeviationService::Failed to handle new configuration::" + nameId);
                }
            });
        }

        /// <summary>
        /// Initialize the Exception Deviation service using a list of the configuration
        /// </summary>
        /// <param name="configRecords">List of configuration records</param>
        public void Initialize(IList<Record> configRecords, bool isAdaptiveIn)
        {
            // isInitialized is set even when inactive, so the precondition checks pass and the
            // processing methods then pass data through.
            isInitialized = true;
            isAdaptive = isAdaptiveIn;

            if (IsActive)
            {
                var excDevMap = new Dictionary<Guid, IExceptionDeviation>();
                var excDevTrackerMap = new Dictionary<Guid, ExceptionDeviationTracker>();
                // Only Measurement records get settings, but the full record list is still passed
                // to the helper and to the detector.
                var measurements = configRecords.Where(rec => rec is Measurement).ToList().ConvertAll(rec => rec as Measurement);
                if (exDevHelper.IsNotNull())
                {
                    foreach (var meas in measurements)
                    {
                        var excDevSettings = exDevHelper.CreateExceptionDeviation(meas, configRecords);
                        // A null result leaves the measurement out of both maps, so its records
                        // pass through unfiltered.
                        if (excDevSettings.IsNotNull())
                        {
                            excDevMap[meas.Id] = excDevSettings;
                            // The tracker starts from the setting's configured deviation, given
                            // for both deviation arguments, and from the current rate properties.
                            excDevTrackerMap[meas.Id] = new ExceptionDeviationTracker(meas.Id, excDevMap[meas.Id].ExceptionDeviation, 
                                excDevMap[meas.Id].ExceptionDeviation, AdaptiveRecalculationRateInMinutes, AdaptiveTargetSamplesPerMinute);
                        }
                    }
                }

                // The new maps are built outside the lock and swapped in as whole objects, so
                // readers see either the old set or the new one; the transient state is rebuilt
                // under the same lock that its readers hold.
                lock (_lock)
                {
                    transientDetectionService.Initialize(configRecords);
                    exceptionMap = excDevMap;
                    // The tracker map is installed only in adaptive mode.
                    if (isAdaptive)
                    {
                        exceptionTrackerMap = excDevTrackerMap;
                    }
                }
            }
        }

        public void SetMeasurementException(Guid measId, IExceptionDeviation excDeviation)
        {
            PreconditionExtensions.Throws<InvalidOperationException>(!isInitialized, "Must be initialized before calling SetMeasurementException");
            lock (_lock)
            {
                // Creates the map when Initialize has not built one, for example while inactive,
                // so a single measurement can be configured directly. An existing entry is
                // replaced, and the tracker map is not touched.
                if (exceptionMap.IsNull())
                {
                    exceptionMap = new Dictionary<Guid, IExceptionDeviation>();
                }
                exceptionMap[measId] = excDeviation;
            }
        }
    }
}
