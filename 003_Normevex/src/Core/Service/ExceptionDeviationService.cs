/*
 * Filters fast-trend measurement data in two stages. Transient detection runs on each series
 * first, and then a per-measurement exception-deviation setting decides which values pass.
 * Initialize turns Measurement records into settings through the helper, plus trackers when
 * adaptive, and swaps the new maps in under _lock. The same lock also guards the transient service
 * for every reader. Start subscribes to new-configuration events, so each change re-runs
 * Initialize on a task. Initialize must run before any processing call. IsActive is false by
 * default and must be true for maps to be built; while it is false, every processing method
 * returns its input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Normevex.Core.Adaptive;
using Normevex.Core.Collection;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.Core.Service
{
	public class ExceptionDeviationService : IExceptionDeviationService, IClientService
	{
		private readonly object _lock = new object();
	    private ISetpointRackRecord rackConfig;
	    private ISetpointRackRecordEvents rackConfigEvents;
		private IExceptionDeviationHelper exDevHelper;
	    private ITransientService transientDectectionService;
	    /// <summary>
	    /// Settings keyed by measurement Id. This is null until Initialize runs while active, or
	    /// until SetMeasurementException adds an entry. On reconfiguration it is replaced whole
	    /// rather than edited.
	    /// </summary>
	    private Dictionary<Guid, IExceptionDeviation> exceptionMap;
        /// <summary>
        /// Trackers keyed by the same Ids. This is assigned only when Initialize runs with
        /// isAdaptive true; otherwise it keeps its previous value, which may be null.
        /// </summary>
        private Dictionary<Guid, ExceptionDeviationTracker> exceptionTrackerMap;
	    private bool isAdaptive;
	    private bool isInitialized;
        private string nameId = string.Empty;
	    /// <summary>
	    /// Handed to each tracker that Initialize creates, so a change takes effect only at the
	    /// next Initialize.
	    /// </summary>
	    public int ExcDevRecalculationRateInMinutes { get; set; }
	    public bool IsActive { get; set; }

        public ExceptionDeviationService(ISetpointRackRecord rackConfig, ISetpointRackRecordEvents rackConfigEvents, IExceptionDeviationHelper exDevHelper, ITransientDetection transientDetector, string nameId)
		{
			this.rackConfig = rackConfig;
		    this.rackConfigEvents = rackConfigEvents;
		    this.exDevHelper = exDevHelper;
			transientDectectionService = new TransientService(transientDetector, nameId);
			IsActive = false;
		    this.nameId = nameId;
            ExcDevRecalculationRateInMinutes = 1;
		}

		public void Start()
		{
			if (rackConfigEvents.IsNotNull())
			{
				// Without an events object, configuration changes never re-run Initialize.
				rackConfigEvents.NewConfigurationEvent += RackNewConfiguration;
			}
		}

		public bool IsTransient(Guid measId)
		{
			//by throwing an exception, we avoid potentially altering data with
			//incomplete transient information.
			Throws<InvalidOperationException>(!isInitialized, "Must be initialized before calling IsTransient");

			// While inactive this returns false without consulting the transient service.
			var isTransient = false;
            if (IsActive)
            {
                lock (_lock)
                {
                    isTransient = transientDectectionService.IsTransient(measId);
                }
            }

		    return isTransient;
		}

		public IList<Record> ProcessAllData(IList<Record> allData)
		{
			//by throwing an exception, we avoid potentially altering data with
			//incomplete transient information.
			Throws<InvalidOperationException>(!isInitialized, "Must be initialized before calling ProcessAllData");

			// When inactive, the same list instance comes back unfiltered.
			if (!IsActive)
			{
				return allData;
			}
			IList<IFastTrend> fastTrends = new List<IFastTrend>();
			IList<Record> retData = new List<Record>();

			foreach (var item in allData)
			{
				if (item is IFastTrend)
				{
					var ft = (IFastTrend)item;

					fastTrends.Add(ft);
				}
				else
				{
					retData.Add(item);
				}
			}
			if (fastTrends.Any())
			{
				var ftRet = ProcessFastTrendData(fastTrends);
                retData.Append(ftRet.ToList().ConvertAll(ft => ft as Record));
			}
			return retData;
		}

		public IList<IFastTrend> ProcessFastTrendData(IList<IFastTrend> dataIn)
		{
			//by throwing an exception, we avoid potentially altering data with
			//incomplete transient information.
			Throws<InvalidOperationException>(!isInitialized, "Must be initialized before calling ProcessFastTrendData");

			// A null map means Initialize ran while inactive and no SetMeasurementException call
			// followed, so nothing is filtered.
			if (exceptionMap.IsNull() || !IsActive)
			{
				return dataIn;
			}

			IList<IFastTrend> dataOut = new List<IFastTrend>();
			IExceptionDeviation excDevSetting;
			ExceptionDeviationTracker excDevTracker;
			bool isTransient;

			foreach (var ft in dataIn)
			{
				excDevSetting = null;
				excDevTracker = null;
				isTransient = false;

				// Lookups and the transient update share the lock with Initialize, so each item
				// sees one complete configuration. The tracker map may be null when not adaptive.
				lock (_lock)
				{
					exceptionMap.TryGetValue(ft.Id, out excDevSetting);
					if (exceptionTrackerMap.IsNotNull())
					{
						exceptionTrackerMap.TryGetValue(ft.Id, out excDevTracker);
					}
					

					//DATA CLEAN - All SOEs need to be cleaned
					//			 of transients before any other modifications
					//			 are performed
					transientDectectionService.ProcessData(new List<IFastTrend>{ft});

					isTransient = transientDectectionService.IsTransient(ft.Id);
				}

                if (excDevTracker.IsNotNull() && excDevSetting.IsNotNull())
                {
                    // In the adaptive case, the tracker's current deviation overwrites the
                    // setting's value before evaluation. The tracker then receives both the input
                    // and the output.
                    excDevSetting.ExceptionDeviation = excDevTracker.CurrentExceptionDeviation;
                }

				var ftOut = PerformExceptionDeviation(ft, excDevSetting, isTransient);

                if (excDevTracker.IsNotNull())
                {
                    excDevTracker.ProcessData(ft, ftOut, isTransient);
                }

			    // For example, if a setting keeps none of a series' values, the output has Count 0
			    // and the series is left out. A measurement without a setting passes through
			    // unchanged.
			    if (ftOut.Count > 0)
			    {
			        dataOut.Add(ftOut);
			    }
			}
			return dataOut;
		}

		public FastTrendList ProcessNow(FastTrendList ftList)
		{
			//by throwing an exception, we avoid potentially altering data with
			//incomplete transient information.
			Throws<InvalidOperationException>(!isInitialized, "Must be initialized before calling ProcessNow");

			// An empty list returns early because the measurement Id is taken from its first
			// element.
			if (exceptionMap.IsNull() || !IsActive || ftList.Count == 0)
			{
				return ftList;
			}

			IList<IFastTrend> dataOut = new List<IFastTrend>();
			IExceptionDeviation excDevSetting = null;
			var isTransient = false;

			lock (_lock)
			{
			    // The whole list is treated as one measurement keyed by the first element's Id,
			    // and all of it goes through the transient service at once.
			    var firstFt = ftList.First();
			    var measId = firstFt.Id;
				exceptionMap.TryGetValue(measId, out excDevSetting);
				transientDectectionService.ProcessData(ftList);
				isTransient = transientDectectionService.IsTransient(measId);
			}

			//ExceptionValue set to null to make ExceptionDeviation pass all items
			if (excDevSetting.IsNotNull())
			{
				// These are cleared on the object held in exceptionMap, so later
				// ProcessFastTrendData calls also start from the cleared state.
				excDevSetting.ExceptionValue = null;
                excDevSetting.PreviousValue = null;

                foreach (var ft in ftList)
                {
                    var ftOut = PerformExceptionDeviation(ft, excDevSetting, isTransient);
                    if (ftOut.Count > 0)
                    {
                        dataOut.Add(ftOut);
                    }
                }
			}

		    // With no setting for the Id, dataOut stays empty, so an empty list is returned rather
		    // than the input.
		    var fastTrendList = new FastTrendList(dataOut);
		    return fastTrendList;

		}

        /// <summary>
        /// Without a setting, the input object is returned as is. With one, each value is evaluated
        /// in turn into data, which becomes a new fast trend under the same Id.
        /// </summary>
        private IFastTrend PerformExceptionDeviation(IFastTrend dataIn, IExceptionDeviation excDevSetting, bool isTransient)
        {
            IFastTrend ftOut = null;
            if (excDevSetting.IsNotNull())
            {
                IList<NormevexValue> data = new List<NormevexValue>();
                var allValues = dataIn.GetAll();
                foreach (var value in allValues)
                {
                    excDevSetting.EvaluateExceptionData((!isTransient), data, value);
                }
                var ftOutLocal = new FastTrendData(dataIn.Id, data);
                ftOut = ftOutLocal;
            }
            else
            {
                ftOut = dataIn;
            }
            return ftOut;
        }

        /// <summary>
        /// Failures inside the task are logged and not rethrown, and the previous maps stay in use.
        /// The adaptive flag from the last Initialize call is reused.
        /// </summary>
        private void RackNewConfiguration()
        {
            Task.Factory.StartAction(() =>
            {
                try
                {
                    Log.AtInfo("ExceptionDeviationService::New Configuration::" + nameId);
                    if (exDevHelper.IsNotNull())
                    {
                        var recordList = rackConfig.GetConfig();
                        Initialize(recordList, isAdaptive);
                    }
                }
                catch (Exception ex)
                {
                    ex.Log("ExceptionDeviationService::Failed to handle new configuration::" + nameId);
                }
            }, "");
        }
        public void Initialize(IList<Record> configRecords, bool isAdaptive)
		{
			// This is set before the IsActive check, so the processing guards pass even when
			// nothing is built; those methods then pass data through.
			isInitialized = true;
		    this.isAdaptive = isAdaptive;
			if (IsActive)
			{
				var newExceptionMap = new Dictionary<Guid, IExceptionDeviation>();
				var newExceptionTrackerMap = new Dictionary<Guid, ExceptionDeviationTracker>();
				// Only Measurement records get settings, but the helper also receives the full
				// record list.
				var dataList = configRecords.Where(rec => rec is Measurement).ToList().ConvertAll(rec => rec as Measurement);

				if (exDevHelper.IsNotNull())
				{
					foreach (var rec in dataList)
					{
						var excDevSetting = exDevHelper.CreateExceptionDeviation(rec, configRecords);
                        if (excDevSetting.IsNotNull())
					    {
					        newExceptionMap[rec.Id] = excDevSetting;
                            // Each tracker gets the setting's deviation for both deviation
                            // arguments and the current recalculation rate.
                            newExceptionTrackerMap[rec.Id] = new ExceptionDeviationTracker(rec.Id, newExceptionMap[rec.Id].ExceptionDeviation, newExceptionMap[rec.Id].ExceptionDeviation, ExcDevRecalculationRateInMinutes);
					    }
					}
				}

				// The transient state is rebuilt under the same lock that its readers hold.
				lock (_lock)
				{
					transientDectectionService.Initialize(configRecords);
					// The maps are built outside the lock and swapped in here, so readers never
					// see a half-filled map.
					exceptionMap = newExceptionMap;
                    if (this.isAdaptive)
                    {
                        exceptionTrackerMap = newExceptionTrackerMap;
                    }
				}
			}
		}

		/// <summary>
		/// Adds or overwrites one setting without creating a tracker. If an adaptive tracker
		/// already exists for the Id, ProcessFastTrendData still overwrites this setting's
		/// deviation from it.
		/// </summary>
		public void SetMeasurementException(Guid measId, IExceptionDeviation excDeviation)
		{
			//by throwing an exception, we avoid potentially altering data with
			//incomplete transient information.
			Throws<InvalidOperationException>(!isInitialized, "Must be initialized before calling SetMeasurementException");


			lock (_lock)
			{
				if(exceptionMap.IsNull())
				{
					exceptionMap = new Dictionary<Guid, IExceptionDeviation>();
				}
				exceptionMap[measId] = excDeviation;
			}
        }

    }
}
