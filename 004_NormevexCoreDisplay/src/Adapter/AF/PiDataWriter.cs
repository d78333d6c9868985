/*
 * Writes a rack's time-series data to a PI server and an AF database. WriteData splits each batch
 * by relationship type: heartbeat-attribute, event and reset-value series go to AF, and all others
 * go to PI tags looked up in TagMap. PI values are grouped per PIPoint and written straight away.
 * AF work is wrapped in an unstarted task and handed to the shared DataQueue, whose consumer runs
 * it later. Event writes hold the lock object passed in, so writers that share that object create
 * event frames one at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.CommunicationDevice;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Service;
using Normevex.CoreDisplay.Extensions;
using Normevex.CoreDisplay.Services;
using OSIsoft.AF;
using OSIsoft.AF.Asset;
using OSIsoft.AF.Data;
using OSIsoft.AF.EventFrame;
using OSIsoft.AF.PI;
using Setpoint.Core.Client;

namespace Normevex.CoreDisplay.Adapter.AF
{
	public class PiDataWriter
	{
		/// <summary>
		/// Key of the rack element in recordToElementMap; its name is passed as the rack name to
		/// each event frame created.
		/// </summary>
		private readonly Guid                                                         rackId;
		private readonly PIServer                                                     piServer;
		private readonly AFDatabase                                                   database;
		/// <summary>
		/// Maps a record id to its AF attributes; GetAttribute searches this list by attribute
		/// name.
		/// </summary>
		private readonly IDictionary <Guid, IList <AFAttribute>>                      afAttributeMap;
		/// <summary>
		/// Maps record ids, both event sources and the rack, to their AF elements.
		/// </summary>
		private readonly IDictionary <Guid, AFElement>                           recordToElementMap;
		private readonly int                                                          dbVersion;
		private readonly PropertyMap                                                  propertyMap;
		/// <summary>
		/// Lock object supplied by the caller; UpdateEvents holds it for its whole run.
		/// </summary>
		private readonly object                                                       _afLock;
		private readonly DataQueue                                                    afDataQueue;
		/// <summary>
		/// Set by the queued AF task when its write throws a connection exception, and cleared at
		/// the start of each such task.
		/// </summary>
		private          SetpointPiConnectionException                                piConnectionException;
		public           bool                                                         CanReplaceValues        { get; set; }
		/// <summary>
		/// Passed as the limit argument to every AFHelper PI write; the constructor defaults it to
		/// 500000.
		/// </summary>
		public           int                                                          MaxPiValuesInSingleCall { get; set; }

		/// <summary>
		/// For each record id, the PI tag of each tag type; may be null, and every reader checks
		/// for that.
		/// </summary>
		public IDictionary <Guid, IDictionary <SetpointTagType, PIPoint>> TagMap { get; }

		public bool WritePiDataOnly { get; set; }

		public PiDataWriter(PIServer piServer, AFDatabase database, Guid rackId,
			IDictionary <Guid, IDictionary <SetpointTagType, PIPoint>> tagMap,
			IDictionary <Guid, IList <AFAttribute>> attributeMap,
			IDictionary <Guid, AFElement> recordToElementIdMap, int version, PropertyMap propertyMap,
			DataQueue afOnlyDataQueue, object afLock)
		{
			this.rackId            = rackId;
			this.piServer          = piServer;
			this.database          = database;
			TagMap                 = tagMap;
			afAttributeMap         = attributeMap;
			recordToElementMap  = recordToElementIdMap;
			dbVersion              = version;
			MaxPiValuesInSingleCall = 500000;
			this.propertyMap       = propertyMap;
			_afLock                = afLock;
			afDataQueue            = afOnlyDataQueue;
		}

		/// <summary>
		/// True if the id is a key in TagMap or, failing that, in afAttributeMap; a null map counts
		/// as not containing it.
		/// </summary>
		public bool HasId(Guid id)
		{
			var hasId = false;

			if (TagMap != null)
			{
				hasId = TagMap.ContainsKey(id);
			}

			if (!hasId && afAttributeMap != null)
			{
				hasId = afAttributeMap.ContainsKey(id);
			}

			return hasId;
		}

		/// <summary>
		/// Dispatches each AF series by relationship type: heartbeats set the Service Heartbeat
		/// attribute, events go through UpdateEvents, and reset values set the attribute named by
		/// the series. A series whose attributes are missing is skipped without a log entry.
		/// </summary>
		private void WriteToAfDatabase(IList <TimeSeriesData> dataList)
		{
			if (WritePiDataOnly)
			{ //shortcut in case we explicitly do not want to write AF data
				return;
			}

			if (database.PISystem.ConnectionInfo.IsConnected)
			{
				foreach (var tsd in dataList)
				{
					if (tsd.RelationshipTypeID == DataReference.HasHeartbeatAttribute)
					{
						var attribute = GetAttribute(tsd.Id, "Service Heartbeat");

						if (attribute != null)
						{
							UpdateHeartbeat(attribute, tsd);
						}
					}
					else if (tsd.RelationshipTypeID == DataReference.HasEvent)
					{
						var alarmEventAttribute  = GetAttribute(tsd.Id, "Alarm Event Sequence Number");
						var systemEventAttribute = GetAttribute(tsd.Id, "System Event Sequence Number");

						if (alarmEventAttribute != null && systemEventAttribute != null)
						{
							UpdateEvents(alarmEventAttribute, systemEventAttribute, tsd);
						}
					}
					else if (tsd.RelationshipTypeID == DataReference.ResetValue)
					{
						var resetMapAttribute = GetAttribute(tsd.Id, tsd.Attribute);

						if (resetMapAttribute != null && tsd.Points.Any())
						{
							// Only the first point of a reset series is written; an empty series
							// writes nothing.
							resetMapAttribute.SetValue(new AFValue(tsd.Points[0].DataValue));
						}
					}
				}
			}
			else
			{
				// While disconnected nothing is written, and only the total point count is logged.
				var valueCount = 0;
				dataList.Each(dl => valueCount += dl.Points.Count);
				Log.AtWarning($"Cannot write AF values: {valueCount} because database is no longer connected.");
			}
		}


		/// <summary>
		/// Advances the alarm and system sequence-number attributes and creates one event frame per
		/// new event. A point is kept only if its sequence number exceeds the highest number
		/// already accepted for its type. For example, with a stored alarm number of 10 and alarm
		/// points 11, 13 and 12, it keeps 11 and 13, skips 12, and writes 13.
		/// </summary>
		protected void UpdateEvents(AFAttribute alarmEventAttribute, AFAttribute systemEventAttribute, TimeSeriesData tsd)
		{
			//There is a speed issue for AFEventFrames with establishing relationship between the source element and the event frame. 
			//lock _afLock then do the work in tasks in parallel and then release the lock so others can use it.
			lock (_afLock)
			{

				var sw = new Stopwatch();
				sw.Start();
				IList <EventView> events                      = new List <EventView>();
				var                alarmEventSequenceNumber        = alarmEventAttribute.GetValue().ToLong();
				var                systemEventSequenceNumber       = systemEventAttribute.GetValue().ToLong();
				var                networkAlarmEventSequenceNumber = alarmEventSequenceNumber;
				var                networkSystemEventSequenceNumber = systemEventSequenceNumber;

				foreach (var tsdPoint in tsd.Points)
				{
					// Each point's Description is cast to EventView, so any other type there
					// throws InvalidCastException.
					var eventRecord = (EventView)tsdPoint.Description;

					if (eventRecord.EventType == Resource.AlarmEvents && eventRecord.SequenceNumberLong > networkAlarmEventSequenceNumber)
					{
						events.Add(eventRecord);
						networkAlarmEventSequenceNumber = eventRecord.SequenceNumberLong;
					}
					else if (eventRecord.EventType == Resource.SystemEvents && eventRecord.SequenceNumberLong > networkSystemEventSequenceNumber)
					{
						events.Add(eventRecord);
						networkSystemEventSequenceNumber = eventRecord.SequenceNumberLong;
					}
				}

				// An attribute is written only when a higher number was seen for it.
				if (networkAlarmEventSequenceNumber != alarmEventSequenceNumber)
				{
					var afAlarmValue = new AFValue(networkAlarmEventSequenceNumber);
					alarmEventAttribute.SetValue(afAlarmValue);
				}

				if (networkSystemEventSequenceNumber != systemEventSequenceNumber)
				{
					systemEventAttribute.SetValue(new AFValue(networkSystemEventSequenceNumber));
				}

				if (events.Any())
				{
					// Elements in this category get their parent's name prefixed, as
					// Parent/Element, in the frame's source name.
					var measCategory = database.ElementCategories.FirstOrDefault(c => c.Name == "Setpoint.Category.Element.Measurement");
					var eventFrames  = new List <IAFTransactable>();
					//This lock is only for writing the event frames to the list. Probably not needed but watch locking big loops. They could be small task list before being added to the list.
					var          eventFramesLock = new object();
					AFElement rack;
					var rackName = string.Empty;
					if (recordToElementMap.TryGetValue(rackId, out rack))
					{
						rackName = rack.Name;
					}

					// Each worker collects frames in its own list, and the final delegate passes
					// each list to eventFrames under eventFramesLock, because List is not
					// thread-safe.
					Parallel.ForEach(events, () => new List <IAFTransactable>(), (eventRecord, loop, sublist) =>
						{
							// An event whose type code fails the BaseEventService check is dropped
							// without a log entry, and an event with no mapped source element is
							// logged and skipped.
							if ((eventRecord.EventType == Resource.AlarmEvents && BaseEventService.IsValidAlarmEventType((int)eventRecord.Event)) ||
							    (eventRecord.EventType == Resource.SystemEvents && BaseEventService.IsValidSystemEventType((int)eventRecord.Event)))
							{
								var sourceName = "Source Not Found";
								var uidExists  = false;
								AFElement eventSource;

								if (recordToElementMap.TryGetValue(eventRecord.Source, out eventSource) && eventSource != null)
								{
									sourceName = eventSource.Name;

									if (eventSource.Categories.Contains(measCategory))
									{
										sourceName = eventSource.Parent.Name + "/" + sourceName;
									}

									uidExists = true;
								}

								if (uidExists)
								{
									if (eventSource == null)
									{
										recordToElementMap.TryGetValue(rackId, out eventSource);
									}

									var eventFrame = AFHelper.CreateEventDataEventFrame(database, propertyMap, dbVersion, eventRecord, eventSource, sourceName, rackName);

									if (eventFrame != null)
									{
										sublist.Add(eventFrame);
									}
								}
								else
								{
									Log.AtWarning($"Event is not mapped in CMS: {eventRecord.AssetPath} Sequence: {eventRecord.SequenceNumber} ({eventRecord.EventType})");
								}
							}

							return sublist;
						},
						finalSublist =>
						{
							lock (eventFramesLock)
							{
								eventFrames.Append(finalSublist);
							}
						});

						if (eventFrames.Any())
						{
							Diagnostics.IncrementResetMapBy(database.Name + " Events", eventFrames.Count);
							// All frames from this call are checked in together in a single
							// CheckIn.
							database.PISystem.CheckIn(eventFrames);
						}


				}
				if (events.Any())
				{
					// A lock hold longer than 3 seconds is logged together with the first and last
					// event timestamps.
					if (sw.ElapsedMilliseconds > 3000)
					{
						var eventsSpan = $"{events.First().TimeStamp.ToLocalTime()}; {events.Last().TimeStamp.ToLocalTime()}";
						Log.AtInfo($"{nameof(UpdateEvents)} released afLock after {sw.ElapsedMilliseconds}ms ({events.Count} events on [{eventsSpan}])");
					}
				}
			}
		}

		private void UpdateHeartbeat(AFAttribute attribute, TimeSeriesData tsd)
		{
			foreach (var tsdPoint in tsd.Points)
			{
				// Each point's timestamp is set in turn, so the last point is written last.
				attribute.SetValue(new AFValue(tsdPoint.TimeValue));
			}
		}

		/// <summary>
		/// Returns the id's first attribute with the given name, or null if the id is unmapped or
		/// has no attribute by that name.
		/// </summary>
		private AFAttribute GetAttribute(Guid id, string attributeName)
		{
			AFAttribute retVal = null;

			if (afAttributeMap.TryGetValue(id, out var attList))
			{
				retVal = attList.FirstOrDefault(att => att.Name == attributeName);
			}

			return retVal;
		}


		/// <summary>
		/// Groups values by PIPoint, and tags each group with the relationship type of the first
		/// series that used that point. HasData, HasHeartbeat and HasWaveformData all resolve to
		/// the PiScalar tag. A series with any other type, or with no such tag, is dropped.
		/// </summary>
		private void WriteToPiServer(IList <TimeSeriesData> dataList, bool isDataCompressed, bool toBeReplaced)
		{
			var piValueMap = new Dictionary <PIPoint, Tuple <Guid, IList <AFValue>>>();

			var piServerNew = piServer;

			foreach (var data in dataList)
			{
				PIPoint point = null;

				if (data.RelationshipTypeID == DataReference.HasData || data.RelationshipTypeID == DataReference.HasHeartbeat)
				{
					point = GetPiPoint(data.Id, SetpointTagType.PiScalar);
				}
				else if (data.RelationshipTypeID == DataReference.HasWaveformData)
				{
					point = GetPiPoint(data.Id, SetpointTagType.PiScalar);
				}
				else if (data.RelationshipTypeID == DataReference.HasInterestingness)
				{
					point = GetPiPoint(data.Id, SetpointTagType.PiInterestingness);
				}
				else if (data.RelationshipTypeID == DataReference.HasStatus)
				{
					point = GetPiPoint(data.Id, SetpointTagType.PiStatus);
				}

				if (point != null)
				{
					if (!piValueMap.TryGetValue(point, out var valueList))
					{
						valueList        = Tuple.Create(data.RelationshipTypeID, (IList <AFValue>)new List <AFValue>());
						piValueMap[point] = valueList;
					}

					foreach (var normevexValue in data.Points)
					{
						valueList.Item2.Add(new AFValue { PIPoint = point, Timestamp = normevexValue.TimeValue, Value = normevexValue.DataValue });
					}

					// If no server was passed in, the first resolved point's server is used for
					// the writes.
					if (piServerNew == null)
					{
						piServerNew = point.Server;
					}
				}
			}

			var valueListNew = new List <AFValue>();

			foreach (var dataKvp in piValueMap)
			{
				// Waveform groups, and every group when toBeReplaced is set, are written per
				// point. Interestingness goes through CheckAndWritePiValues, and other types are
				// replaced when CanReplaceValues allows it, or inserted otherwise.
				if (toBeReplaced || dataKvp.Value.Item1 == DataReference.HasWaveformData)
				{
					if (dataKvp.Value.Item1 == DataReference.HasInterestingness)
					{
						AFHelper.CheckAndWritePiValues(dataKvp.Key, dataKvp.Value.Item2, MaxPiValuesInSingleCall);
					}
					else if (CanReplaceValues)
					{
						AFHelper.WriteOrReplacePiValues(dataKvp.Key, dataKvp.Value.Item2, MaxPiValuesInSingleCall);
					}
					else
					{
						// isDataCompressed selects Insert; otherwise InsertNoCompression is used.
						AFHelper.WritePiValues(dataKvp.Value.Item2, piServerNew, isDataCompressed
							? AFUpdateOption.Insert
							: AFUpdateOption.InsertNoCompression, MaxPiValuesInSingleCall);
					}
				}
				else
				{
					if (dataKvp.Value.Item1 == DataReference.HasInterestingness)
					{
						AFHelper.CheckAndWritePiValues(dataKvp.Key, dataKvp.Value.Item2, MaxPiValuesInSingleCall);
					}
					else
					{
						// Remaining groups that are not interestingness are gathered into
						// valueListNew, which is then sent in one shared write.
						valueListNew.Append(dataKvp.Value.Item2);
					}
				}
			}

			if (valueListNew.Count > 0)
			{
				AFHelper.WritePiValues(valueListNew, piServerNew,
					isDataCompressed ? AFUpdateOption.Insert : AFUpdateOption.InsertNoCompression, MaxPiValuesInSingleCall);
			}
		}

		private bool IsAfData(TimeSeriesData tsd)
		{
			return tsd.RelationshipTypeID == DataReference.HasHeartbeatAttribute || tsd.RelationshipTypeID == DataReference.HasEvent ||
			       tsd.RelationshipTypeID == DataReference.ResetValue;
		}

		private bool IsPiData(TimeSeriesData tsd) => !IsAfData(tsd);

		/// <summary>
		/// Returns the elapsed seconds for the PI write plus queuing the AF task; the AF write
		/// itself runs later on the queue's consumer.
		/// </summary>
		public double WriteData(IList <TimeSeriesData> dataList, bool isDataCompressed, bool toBeReplaced, string owner)
		{
			var timeIt = new TimeIt();
			timeIt.Reset();

			var piData = dataList.Where(IsPiData).ToList();
			var afData = dataList.Where(IsAfData).ToList();

			Log.It(LogAt.Info, "Write to Pi Server (" + owner + "): " + piData.Sum(tsd => tsd.Points.Count) + " Compressed: " + isDataCompressed + " Replaced: " + toBeReplaced,
				() => { WriteToPiServer(piData, isDataCompressed, toBeReplaced); });

			if (afData.Any())
			{
				// The backlog before adding is recorded both as a running min, max and average and
				// as the current value.
				Diagnostics.AppendMinMaxAverage(owner + " AFDataQueueBackLog", afDataQueue.Count);
				Diagnostics.Set(owner + " AFDataQueueBackLog (Current)", afDataQueue.Count);

				// Add may discard an older queued AF task when the queue is over its limit.
				afDataQueue.Add(new Task(() =>
				{
					try
					{
						piConnectionException = null;
						Log.It(LogAt.Info, "Write to Af Server (" + owner + "): " + afData.Sum(tsd => tsd.Points.Count), () => { WriteToAfDatabase(afData); });
					}
					catch (SetpointPiConnectionException pe)
					{
						piConnectionException = pe;
					}
				}));

				// The new task runs on the queue's consumer thread, so this check sees whatever
				// value is set now, which may have been stored by an earlier task.
				if (piConnectionException != null)
				{
					throw piConnectionException;
				}
			}


			return timeIt.Lap().TotalSeconds;
		}

		/// <summary>
		/// True only when the id has a non-null PiScalar tag whose snapshot value exists and is
		/// good.
		/// </summary>
		public bool HasData(Guid id)
		{
			var hasData = false;

			if (TagMap != null && TagMap.TryGetValue(id, out var tags))
			{
				if (tags.TryGetValue(SetpointTagType.PiScalar, out var piPoint) && piPoint != null)
				{
					var snapshotValue = AFHelper.GetSnapshotValue(piPoint);

					if (snapshotValue != null && snapshotValue.IsGood)
					{
						hasData = true;
					}
				}
			}

			return hasData;
		}

		public TimeSeriesData GetHeartbeat(Guid id)
		{
			// Guid.Empty gets HasHeartbeatAttribute, and any other id gets HasHeartbeat; the range
			// and the stamp are both the current UTC time.
			var retVal = new TimeSeriesData(new CacheId(id, id == Guid.Empty ? DataReference.HasHeartbeatAttribute : DataReference.HasHeartbeat),
				Range <DateTime>.Create(DateTime.UtcNow, DateTime.UtcNow),
				DateTime.UtcNow);


			if (TagMap != null && TagMap.TryGetValue(id, out var tags))
			{
				if (tags.TryGetValue(SetpointTagType.PiScalar, out var piPoint) && piPoint != null)
				{
					var snapshotValue = AFHelper.GetSnapshotValue(piPoint);

					// A good snapshot gives one point with its UTC time and value, and a missing
					// or bad snapshot gives one point of -1.0 at the current time. With no tag for
					// the id, Points is not set here.
					if (snapshotValue != null && snapshotValue.IsGood)
					{
						try
						{
							retVal.Points = new List <NormevexValue>
							{
								new NormevexValue(snapshotValue.Timestamp.ToUniversalTime(), snapshotValue.ToDouble(), (uint)DataStatus.Valid)
							};
						}
						catch (Exception er)
						{
							// A failed conversion is logged and leaves Points unset here.
							er.Log("AFRackMap::Failed to convert data.");
						}
					}
					else
					{
						retVal.Points = new List <NormevexValue> { new NormevexValue(DateTime.UtcNow, -1.0, (uint)DataStatus.Valid) };
					}
				}
			}

			return retVal;
		}

		/// <summary>
		/// Returns the id's tag of the given type, or null when TagMap is null or lacks either key.
		/// </summary>
		private PIPoint GetPiPoint(Guid id, SetpointTagType tagType)
		{
			PIPoint retVal = null;

			if (TagMap != null && TagMap.TryGetValue(id, out var tags))
			{
				tags.TryGetValue(tagType, out retVal);
			}

			return retVal;
		}
	}
}
