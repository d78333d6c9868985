/*
 * Keeps per-channel adaptive interestingness thresholds in step with rack data and pushes changed
 * thresholds to the connected device. Configure reads the setpoint configuration and registers the
 * active waveforms whose channel has adaptive iness enabled, creating one InessTracker per
 * channel. CollectRackData feeds each tracked waveform's interestingness into its channel's
 * tracker and marks channels whose threshold changed. After Start, the poller repeatedly runs
 * PublishDynamicInessChanges, which sends the marked channels to the device grouped by slot. Both
 * dictionaries and the tracker flags are shared across these paths and are touched only under
 * internalsLock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Adaptive;
using Normevex.Core.CommunicationDevice;
using Normevex.Core.Collection;
using Normevex.Core.Domain;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Events;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.Core.Service
{
	public class AdaptiveInessService : IClientService
	{
		private ISetpointRackRecord setpointRackService;
		private IPoller sendInessPoller;
		/// <summary>
		/// Lower bound for the next buffered-data fetch; it starts at MinValue, so the first call
		/// asks for everything buffered, and it then advances to the newest snapshot time seen.
		/// </summary>
		private DateTime lastSnapshotTime = DateTime.MinValue;

		/// <summary>
		/// Maps a tracked id to its channel id; several keys can point at one channel.
		/// </summary>
		private Dictionary<Guid, Guid> waveformToChannel = new Dictionary<Guid, Guid>();
		/// <summary>
		/// One tracker per channel id, holding the threshold, slot number and changed flag.
		/// </summary>
		private Dictionary<Guid, InessTracker> activeWaveformIness = new Dictionary<Guid, InessTracker>();

		object internalsLock = new object();

		public AdaptiveInessService(
			ISetpointRackRecord setpointRackService,
			IPoller sendInessPoller)
		{
			this.setpointRackService = setpointRackService;
			this.sendInessPoller = sendInessPoller;
		}

		public void Start()
		{
			// Publishing runs only through the poller; how often it runs is decided by IPoller.
			sendInessPoller.Loop(PublishDynamicInessChanges);
		}

		public void CollectRackData()
		{
			Log.It("AdaptiveInessService::CollectRackData", () =>
			{
				try
				{
					// No end time and no count limit, so each call takes every snapshot buffered
					// since lastSnapshotTime.
					var snapshots = setpointRackService.GetBufferedData(lastSnapshotTime, DateTime.MaxValue, int.MaxValue);
					bool needToNotifyAboutChanges = false;
					// A channel can appear here more than once when several of its waveforms
					// changed; the later pass just sets the same flag again.
					List<Guid> modifiedChannels = new List<Guid>();
					foreach (var shot in snapshots)
					{
						//Keep track of the time stamp of the most recent shot
						if (shot.SnapshotTime > lastSnapshotTime)
						{
							lastSnapshotTime = shot.SnapshotTime;
						}

						if (shot.SnapshotRecords.Count > 0)
						{
							//Convert each to waveform data for easier consumption
							var records = shot.SnapshotRecords.Where(rec => rec is WaveformData).ToList().ConvertAll<WaveformData>(rec => (rec as WaveformData)); //purposefully dohwn casting since it has to be waveform data since of the where
							if (records.Count > 0)
							{

								lock (internalsLock)
								{
									//Walk all Waveforms and see if any apply
									foreach (var waveform in records)
									{
										// Skips ids not in the map and records whose Status
										// EnumExtensions.HasFlag reports as Old | Expired.
										if (waveformToChannel.ContainsKey(waveform.Id) && !EnumExtensions.HasFlag(waveform.Status, DataStatus.Old | DataStatus.Expired))
										{ //We are tracking it
											var channelId = waveformToChannel[waveform.Id];
											try
											{
												// Update gets the interestingness and the first
												// timestamp, and returns true when the tracker's
												// threshold moved. A missing tracker or an empty
												// TimeStamps throws, and the catch logs it and goes
												// on to the next waveform.
												if (activeWaveformIness[channelId].Update(waveform.InterestingNess, waveform.TimeStamps[0]))
												{
													needToNotifyAboutChanges = true;
													modifiedChannels.Add(channelId);
												}
											}
											catch (Exception e)
											{
												e.Log($"Failed to update iness... ");
											}
										}
									}
								}
							}
						}
					}

					// Flags are set in a second locked pass, only after every snapshot has been
					// processed.
					if (needToNotifyAboutChanges)
					{//Set response for adaptive Iness setting
						lock (internalsLock)
						{
							foreach (var channelId in modifiedChannels)
							{
								try
								{
									activeWaveformIness[channelId].InessChanged = true;
								}
								catch (Exception e)
								{
									e.Log("Failed to update iness 2");
								}
							}
						}
					}
				}
				catch (Exception e)
				{
					e.Log("AdaptiveInessService::Failed to collect rack data");
				}
			}, 0);
		}

		private void PublishDynamicInessChanges()
		{
			Log.It("AdaptiveInessService::PublishDynamicInessChanges starting", () =>
			{
				try
				{
					// While disconnected, flags stay set, so pending changes go out on a later
					// connected pass.
					if (DeviceSelector.Selector.IsConnected)
					{
						Dictionary<int, List<Channel>> chansToSet = new Dictionary<int, List<Channel>>();
						lock (internalsLock)
						{
							foreach (var wvInfo in activeWaveformIness)
							{
								if (wvInfo.Value.InessChanged)
								{
									//Clear the responded out flag
									wvInfo.Value.InessChanged = false;
									var slotToUse = wvInfo.Value.SlotNumber;
									var chan = new Channel();
									chan.Id = wvInfo.Value.ChannelId;
									chan.WaveformPercentChangeThreshold = wvInfo.Value.InessThreshold;
									wvInfo.Value.LastSentIness = wvInfo.Value.InessThreshold;

									Log.AtInfo($"Channel id: {chan.Id} has new iness {chan.WaveformPercentChangeThreshold}");
									if (!chansToSet.ContainsKey(slotToUse))
									{
										chansToSet.Add(slotToUse, new List<Channel>());
									}
									chansToSet[slotToUse].Add(chan);
								}
							}
						}
						//send the changed channels to each slot
						foreach (var sCh in chansToSet)
						{
							try
							{
								var slot = sCh.Key;
								// Sends one SetStream per slot with all of that slot's changed
								// channels, outside the lock. For example, channels A and B in
								// slot 3 and channel C in slot 5 give two calls. Wait blocks until
								// each call completes.
								DeviceSelector.Selector.ActiveDevice.SetStream(Resource.INESS_THRESHOLD, sCh.Value.ToStream(), slot).Wait();
							}
							catch (Exception e)
							{
								e.Log("Failed to set adaptive iness threshold");
							}
						}
					}
					else
					{
						Log.AtInfo("AdaptiveInessService::PublishDynamicInessChanges - no device is connected");
					}
				}
				catch (Exception e)
				{
					e.Log("Error in AdaptiveInessService::PublishDynamicInessChanges");
				}
			}, 0);
		}
		public void Configure()
		{
			try
			{
				// The configuration is a mixed list, split below by type.
				var setpointConfig = setpointRackService.GetConfig();
				//Linq up the configuration
				var allMeasurements = setpointConfig.OfType<Measurement>().ToList();
				var allChannels = setpointConfig.OfType<Channel>().ToList();
				var allModules = setpointConfig.OfType<Module>().ToList();
				var allWaveforms = setpointConfig.OfType<Waveform>().ToList();

				// The inner joins drop any waveform whose measurement, channel or module is
				// absent, and the where keeps only active measurements.
				var activeWaveforms = (
					from wf in allWaveforms
					join m in allMeasurements on wf.MeasurementId equals m.Id
					join ch in allChannels on m.ChannelId equals ch.Id
					join mod in allModules on ch.ModuleId equals mod.Id
					where m.IsActive
					select new 
					{
						Waveform = wf,
						Measurement = m,
						Channel = ch,
						Module = mod
					}
				).ToList();

				lock (internalsLock)
				{
					// The filter tests Waveform.Id against the map's keys, while new entries are
					// stored under Measurement.Id.
					foreach (var wf in activeWaveforms.Where(wf => !waveformToChannel.ContainsKey(wf.Waveform.Id)).ToList())
					{
						//Find all channels that we need to process
						if (wf.Channel.EnableAdaptiveIness)
						{
							//pull relevant info
							var slotNumber = wf.Module.SlotNumber;

							//Update the correct collection
							waveformToChannel[wf.Measurement.Id] = wf.Channel.Id;
							// The first measurement on a channel creates the tracker with the
							// channel's threshold and collection rate, and later ones are added to
							// it.
							if (!activeWaveformIness.ContainsKey(wf.Channel.Id))
							{
								activeWaveformIness[wf.Channel.Id] = new InessTracker(
									wf.Measurement.Id,
									wf.Channel.Id,
									slotNumber,
									wf.Channel.WaveformPercentChangeThreshold,
									wf.Channel.WaveformCollectionRateSeconds
								);
							}
							else
							{
								activeWaveformIness[wf.Channel.Id].AddAditionalMeasurement(wf.Measurement.Id);
							}
							Log.AtInfo($"Active waveform found with measurement guid {wf.Waveform.Id} Channel guid {wf.Channel.Id} in slot {slotNumber}");
						}
					}

					//Find all that are still tracked - but not there - ie stopped
					foreach (var wf in waveformToChannel.Where(wf => !activeWaveforms.Any(m => m.Measurement.Id == wf.Key)).ToList())
					{
						//Log
						Log.AtInfo($"Removing waveform with measurement guid {wf.Key} Channel guid {wf.Value}");

						// Entries whose key matches no active measurement id are removed here.
						waveformToChannel.Remove(wf.Key);

						if (activeWaveformIness.ContainsKey(wf.Value))
						{
							var measPopped = activeWaveformIness[wf.Value].DeRegisterMeasurementId(wf.Key);
							// The tracker is discarded when DeRegisterMeasurementId returns 0.
							if (measPopped == 0)
							{
								activeWaveformIness.Remove(wf.Value);
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				e.Log("AdaptiveInessService::Failed to handle new configuration");
			}
		}

		public float GetWaveformAdaptiveIness(Guid wfId)
		{
			// Returns 0 when the id is not mapped or its channel has no tracker.
			float toRet = 0;
			lock (internalsLock)
			{
				if (waveformToChannel.ContainsKey(wfId))
				{
					var chanId = waveformToChannel[wfId];
					if (activeWaveformIness.ContainsKey(chanId))
					{
						toRet = activeWaveformIness[chanId].InessThreshold;
					}
				}
			}
			return toRet;
		}
	}
}
