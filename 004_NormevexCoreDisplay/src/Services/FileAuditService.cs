/*
 * Builds audit reports from diagnostic counters, recorded trend data and asset configuration,
 * returning them as lists of audit items. The public fetch methods fill a caller's list or return
 * a new one, and report progress through an (increment, total) callback. They share the injected
 * provider, the buffered data sources and the time sources. FindTarget works on its own over a
 * list of samples: it picks the sample that sits a target number of positions from the top or
 * bottom of the sorted values.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using System;
using Normevex.Core.Extensions;
using Normevex.Core.DataTranslator;
using Normevex.CoreDisplay.Adapter.AF;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;

namespace Normevex.CoreDisplay.Services
{
	public class FileAuditService : IAuditService
	{
		private IProvider provider;
		/// <summary>
		/// Null entries are removed in the constructor, so later lookups need only test IsActive.
		/// </summary>
		private IList<IBufferedDataRetrieval> dataSources;
		/// <summary>
		/// GetRecordedInformation needs one entry whose TimeSourceId is Server.
		/// </summary>
		private IList<ITimeService> timeSources;
		private IExceptionDeviationHelper exceptionDeviation;

		
		public int MaxHoursToExportAtOneTime { get; set; }
		/// <summary>
		/// Cap on the points requested for each tag in a single GetValues call.
		/// </summary>
		private int MaxEventsToQuery = 1000;
		/// <summary>
		/// Guards the add and progress step in GetRecordedInformation.
		/// </summary>
		private object _lock= new object();
		
		public FileAuditService(IProvider provider, IEnumerable<IBufferedDataRetrieval> staticDataSources, IEnumerable<ITimeService> timeServiceList, IExceptionDeviationHelper exceptionDev)
		{
			this.exceptionDeviation = exceptionDev;

			this.dataSources = staticDataSources.Where(ds => ds.IsNotNull()).ToList();
			this.provider = provider;
			this.timeSources = timeServiceList.ToList();

			// Defaults to 6 hours and can be changed through the property after construction.
			MaxHoursToExportAtOneTime = 6;
		}
		
		/// <summary>
		/// Gets the diagnostic performance counters
		/// </summary>
		public bool GetPerformance(string serverName, DateTime startTime, DateTime endTime, IList<AuditDataPerformanceItem> performanceList, Action<int,int> progress)
		{
			bool retVal = false;

			// With a null list nothing is collected and the method returns false.
			if (performanceList.IsNotNull()) {
				var setCounters = Diagnostics.GetDiagnosticSetCounters();
				var resetCounters = Diagnostics.GetDiagnosticResetCounters();
				var averageCounters = Diagnostics.GetDiagnosticAverageCounters();

				// Set counters are read as their current float value, one item each.
				foreach (var counter in setCounters) 
				{
					var value = Diagnostics.GetMapValue<float>(counter);
					var performanceItem = new AuditDataPerformanceItem
					{
						Id = Guid.NewGuid(),
						PerformanceIndicator = counter,
						PerformanceDescription = string.Empty,
						PerformanceValueWhenAudited = new Data
						{
							Id = Guid.NewGuid(),
							TimeStamp = DateTime.Now,
							Value = value,
							Status = (uint)DataStatus.Valid

						}
					};
					performanceList.Add(performanceItem);
					if (progress.IsNotNull())
					{
						// The total counts counters, not items, and each counter advances progress
						// by one. For example, 2 set, 1 reset and 3 average counters give a total
						// of 6 but produce 2+1+12 = 15 items.
						progress(1, setCounters.Count + resetCounters.Count + averageCounters.Count);
					}
				}

				foreach (var counter in resetCounters) 
				{
					var value = Diagnostics.GetResetMapCounterValue(counter);

					var performanceItem = new AuditDataPerformanceItem {
						Id = Guid.NewGuid(),
						PerformanceIndicator = counter,
						PerformanceDescription = string.Empty,
						PerformanceValueWhenAudited = new Data {
							Id = Guid.NewGuid(),
							TimeStamp = DateTime.Now,
							Value = (float)value,
							Status = (uint)DataStatus.Valid
						}
					};
					performanceList.Add(performanceItem);
					if (progress.IsNotNull())
					{
						progress(1, setCounters.Count + resetCounters.Count + averageCounters.Count);
					}
				}
			
				// Each average counter yields four items, Minimum, Maximum, Average and Count,
				// taken from Item1 to Item4 in that order.
				foreach (var counter in averageCounters) 
				{
					var values = Diagnostics.GetMinMaxAverage(counter);

					var performanceItem = new AuditDataPerformanceItem {
						Id = Guid.NewGuid(),
						PerformanceIndicator = counter,
						PerformanceDescription = "Minimum",
						PerformanceValueWhenAudited = new Data {
							Id = Guid.NewGuid(),
							TimeStamp = DateTime.Now,
							Value = (float)values.Item1,
							Status = (uint)DataStatus.Valid
						}
					};
					performanceList.Add(performanceItem);

					performanceItem = new AuditDataPerformanceItem {
						Id = Guid.NewGuid(),
						PerformanceIndicator = counter,
						PerformanceDescription = "Maximum",
						PerformanceValueWhenAudited = new Data {
							Id = Guid.NewGuid(),
							TimeStamp = DateTime.Now,
							Value = (float)values.Item2,
							Status = (uint)DataStatus.Valid
						}
					};
					performanceList.Add(performanceItem);

					performanceItem = new AuditDataPerformanceItem {
						Id = Guid.NewGuid(),
						PerformanceIndicator = counter,
						PerformanceDescription = "Average",
						PerformanceValueWhenAudited = new Data {
							Id = Guid.NewGuid(),
							TimeStamp = DateTime.Now,
							Value = (float)values.Item3,
							Status = (uint)DataStatus.Valid
						}
					};
					performanceList.Add(performanceItem);

					performanceItem = new AuditDataPerformanceItem {
						Id = Guid.NewGuid(),
						PerformanceIndicator = counter,
						PerformanceDescription = "Count",
						PerformanceValueWhenAudited = new Data {
							Id = Guid.NewGuid(),
							TimeStamp = DateTime.Now,
							Value = (float)values.Item4,
							Status = (uint)DataStatus.Valid
						}
					};

					performanceList.Add(performanceItem);

					if (progress.IsNotNull())
					{
						progress(1, setCounters.Count + resetCounters.Count + averageCounters.Count);
					}
				}
				retVal = true;
			}

			return retVal;
		}

		/// <summary>
		/// Retrieves the recorded data
		/// </summary>
		public bool GetRecordedValues(IList<Tuple<Guid, string,string>> tagList, DateTime startTime, DateTime endTime, IList<AuditDataRecordedItem> recordedData, Action<int,int> progress)
		{
			bool retVal = false;

			// Returns true whenever the target list is not null.
			if (recordedData.IsNotNull())
			{
				recordedData.Append(GetRecordedInformation(tagList, startTime, endTime, progress));
				retVal = true;
			}

			return retVal;
		}
		
		/// <summary>
		/// Retrieves the audit information for the given items
		/// </summary>
		public IList<AuditDataItem> GetAuditInformation(string serverName, IList<CacheId> idList, DateTime startTime, DateTime endTime, Action<int,int> setProgress)
		{
			return GetAuditInformationInner(idList, startTime, endTime, setProgress);
		}

		public TargetInfo FindTarget(IList<Data> values, double targetCountPerHour, double defaultSetting, bool searchFromHigh)
		{
			var retVal = new TargetInfo { SamplesEvaluated = 0, TargetFound = false, TargetCountPerHour = targetCountPerHour };

			// A null or empty list returns TargetFound false with SamplesEvaluated 0.
			if (values.IsNotNull() && values.Count > 0)
			{
				var start = values.Min(v => v.TimeStamp);
				var end = values.Max(v => v.TimeStamp);
				var min = values.Min(v => v.Value);
				var max = values.Max(v => v.Value);
				// The target is scaled by the span between the first and last timestamps: samples
				// spanning 2.5 hours at 4 per hour give ceil(10.0) = 10.
				var totalTargetCount = (int)(Math.Ceiling((end - start).TotalHours * targetCountPerHour));
				var retValue = defaultSetting;

				var sortedValue = new List<double>();
				// Insertion sort into ascending order; the strict less-than places a value after
				// any equal values already present.
				foreach (var spValue in values)
				{
					bool found = false;
					for (var i = 0; !found && i < sortedValue.Count; ++i)
					{
						if (spValue.Value < sortedValue[i])
						{
							sortedValue.Insert(i, spValue.Value);
							found = true;
						}
					}
					if (!found) 
					{
						sortedValue.Add(spValue.Value);
					}
				}

				var index = 0;
				// With 10 sorted samples and a target of 6, the high search gives index 10-1-6 = 3
				// and the low search gives index 6. A target at or above the sample count clamps
				// to the bottom or top sample.
				if (searchFromHigh)
				{
					index = (totalTargetCount >= sortedValue.Count()) ? 0 : (sortedValue.Count() - 1 - totalTargetCount);
				}
				else
				{
					index = (totalTargetCount >= sortedValue.Count()) ? (sortedValue.Count() - 1) : totalTargetCount;
				}

				retValue = (float)sortedValue[index];

				retVal.SampleIndex = index;
				retVal.MaxValue = max;
				retVal.MinValue = min;
				// The chosen sample is narrowed to float and its absolute value is reported.
				retVal.RecommendedSetting = Math.Abs(retValue);
				retVal.SamplesEvaluated = values.Count();
				retVal.TargetCountPerHour = targetCountPerHour;
				retVal.TargetFound = true;
			}

			return retVal;
		}//end

		private IList<AuditDataRecordedItem> GetRecordedInformation(IList<Tuple<Guid, string,string>> tagList, DateTime startTime, DateTime endTime, Action<int,int> progress)
		{
			var retVal = new List<AuditDataRecordedItem>();

			var cacheIdList = new List<CacheId>();
			// Every tag is requested as a many-values cache id keyed by the tuple's first item.
			tagList.Each(id => cacheIdList.Add(new CacheId(id.Item1,DataReference.HasManyValues)));

			// The query window is taken from the server time source's GetTime result (Item2 Start
			// and End, converted to UTC); First throws InvalidOperationException if no server
			// source exists.
			var source = timeSources.First(ts => ts.TimeSourceId == TimeSources.Server);
			var timeInfo = source.GetTime(CacheId.Empty);

			// Uses the first active data source; First throws if none is active.
			var ds = dataSources.First(dataSource => dataSource.IsActive());
			// Interpolated fast-trend values, limited to MaxEventsToQuery points per request.
			var tsdItems = ds.GetValues(CrashFileTypes.FastTrend, cacheIdList, timeInfo.Item2.Start.ToUniversalTime(), timeInfo.Item2.End.ToUniversalTime(), MaxEventsToQuery, DataRetrievalAlgorithm.Interpolation, new System.Threading.CancellationTokenSource());

			var i = 0;
			foreach (var tsd in tsdItems) 
			{
				i++;
				var values = new List<Data>();
				string tagName = string.Empty;
				// The name comes from the third tuple item of the matching tag and stays empty if
				// no tag matches.
				var tagEntry = tagList.FirstOrDefault(tt => tt.Item1 == tsd.Id);
				if (tagEntry.IsNotNull())
				{
					tagName = tagEntry.Item3;
				}
				
				foreach( var v in tsd.Points )
				{
					// Null points are skipped, and timestamps are converted back to local time.
					if (v.IsNotNull())
					{
						var newValue = new Data
						{
							Id = Guid.NewGuid(),
							TimeStamp = v.TimeValue.ToLocalTime(),
							Value = (float)v.DataValue,
							Status = (uint)DataStatus.Valid
						};
						values.Add(newValue);
					}
				}

				lock (_lock) 
				{
					retVal.Add(new AuditDataRecordedItem
					{
						Id = tsd.Id,
						TagName = tagName,
						Values = values.ToList(),
						IsDataGood = true
					});
					if (progress.IsNotNull())
					{
						// The total is the number of series returned, so progress steps once per
						// series.
						progress(1,tsdItems.Count());
					}
				}
			}
			return retVal;
		}//end

		private IList<AuditDataItem> GetAuditInformationInner(IList<CacheId> idList, DateTime startTime, DateTime endTime, Action<int,int> setProgress)
		{
			var retVal = new List<AuditDataItem>();

			foreach (var idItem in idList) {
				var item = provider.GetElement(Guid<IAsset>.FromRaw(idItem.Id));
				if (item.IsNotNull())
				{
					// Only Event and Setpoint elements produce rows; other ids still advance
					// progress.
					if (item.AssetType == NormevexAFElementType.Event || item.AssetType == NormevexAFElementType.Setpoint)
					{
						var parent = provider.GetElement(provider.GetParent(item.AssetId));
						
						// Setpoints pass "Interestingness" to the tag name builder and events pass
						// an empty string.
						var setpoint = PiTagManager.GetSetpointGeneratedTagName(provider, item, parent, item.AssetType == NormevexAFElementType.Setpoint ? "Interestingness" : string.Empty );
						
						var exDev = exceptionDeviation.CreateExceptionDeviation(item, provider);
						// All three attributes are read at the provider's current server time.
						var minimumValue = provider.GetAttributeValue(item.AssetId, "Minimum", provider.GetServerTime());
						var maximumValue = provider.GetAttributeValue(item.AssetId, "Maximum", provider.GetServerTime());
						var unitIdObject = provider.GetAttributeValue(item.AssetId, "Measurement Unit Id", provider.GetServerTime());
						Unit unit = null;
						if (unitIdObject.IsNotNull())
						{
							// The unit id attribute is cast to Guid and matched in the master
							// store; no match leaves Uom empty.
							unit = All.AllStores[Stores.Master].All<Unit>(new Unit() ).FirstOrDefault(u => u.Id == (Guid)(unitIdObject));
						}
						var uom = unit.IsNotNull() ? unit.Name : string.Empty;
						var pointType = string.Empty;
						var description = item.Description;
						// Missing limits default to 0. Zero equals the minimum and span is maximum
						// minus minimum, so a minimum of 10 and a maximum of 110 give a span of
						// 100.
						var minimum = minimumValue.IsNotNull() ? Convert.ToDouble(minimumValue) : 0;
						var maximum = maximumValue.IsNotNull() ? Convert.ToDouble(maximumValue) : 0;
						var zero = minimum;
						var span = maximum - minimum;
						// Without an exception deviation configuration, both times and the setting
						// are 0 and IsStep is false.
						var exDevMinSec = exDev.IsNotNull() ? exDev.ExceptionMinTimeSpanInSeconds.TotalSeconds : 0;
						var exDevMaxSec = exDev.IsNotNull() ? exDev.ExceptionMaxTimeSpanInSeconds.TotalSeconds : 0;
						var exDevSetting = exDev.IsNotNull() ? exDev.ExceptionDeviation : 0;
						var compSetting = 0;
						var compMaxSeconds = 0;
						var isStep = exDev.IsNotNull() ? exDev.IsStepValue : false;

						var eventCount = 0;
						// The event count covers the requested window in UTC from the first active
						// source, and is 0 when none is active.
						var importer = dataSources.FirstOrDefault(ds => ds.IsNotNull() && ds.IsActive());
						if (importer.IsNotNull())
						{
							eventCount = importer.GetValueCount(CrashFileTypes.FastTrend, idItem, startTime.ToUniversalTime(), endTime.ToUniversalTime());
						}

						var auditItem = new AuditDataItem
						{
							Id = Guid.NewGuid(),
							TagName = setpoint,
							ItemId = 0,
							RecNo = -1,
							Span = span,
							Minimum = minimum,
							Maximum = maximum,
							Uom = uom,
							PointType = pointType,
							Description = description,
							Zero = zero,
							ExceptionDeviationMinSeconds = exDevMinSec,
							ExceptionDeviationMaxSeconds = exDevMaxSec,
							ExceptionDeviationSetting = exDevSetting,
							CompressionSetting = compSetting,
							CompressionMaxSeconds = compMaxSeconds,
							EventCount = eventCount,
							IsStep = isStep,
							IsArchiving = true,
							IsGood = true

						};

						retVal.Add(auditItem);

						// A setpoint gets a second row cloned from the first, with a fresh Id and
						// a tag name built with an empty suffix.
						if (item.AssetType == NormevexAFElementType.Setpoint)
						{
							var auditItem2 = auditItem.Clone<AuditDataItem>();
							auditItem2.Id = Guid.NewGuid();
							auditItem2.TagName = PiTagManager.GetSetpointGeneratedTagName(provider,item, parent,string.Empty);
							auditItem2.EventCount = eventCount;

							retVal.Add(auditItem2);
						}
					}
				}
				// Called once for every id, including ids that were not found or were skipped.
				setProgress(1,idList.Count);
			}
			return retVal;
		}//end
	}
}
