/*
 * Turns raw performance-counter samples into smoothed network and disk rates, and publishes them
 * as diagnostics. Start hooks CollectMeasurements onto the poller loop. On each tick it reads
 * counter instances from the ResourceUsageAggregator's Counters map and hands one key/value pair
 * per channel to the ethernet and disk handlers. Each handler pushes the new sample onto a rolling
 * list, averages the list, derives a bandwidth bucket, and writes Valid values or zero NoData
 * values into Diagnostics. Start also registers a command handler that keeps the latest archive
 * time range in the preferences store, and LastArchive reads it back.
 */
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Domain;
using Normevex.Core.Client.Helpers;
using Tordator.Core.Client;
namespace Setpoint.Core.Client
{
    public class ResourceUsageService : IClientService, IOverrangeDetector
    {
        IPoller poller;
        /// <summary>
        /// Multiplied by 60 in the constructor to size the disk averaging window, so 6 gives 6 × 60
        /// = 360 samples per disk channel.
        /// </summary>
        int minimumDiskWriteIntervalMinutes = 6;
        /// <summary>
        /// Upper bound on samples kept in each ethernet rolling list, so each ethernet average
        /// covers at most the last 100 readings.
        /// </summary>
        int ethernetAveragesBuffer = 100;
        int diskAveragesBuffer;

        /// <summary>
        /// Rolling sample lists, one per published rate. The newest sample sits at index 0 because
        /// AddToBuffer inserts at the front. After every insert, RollBuffer trims the list back to
        /// its window size.
        /// </summary>
        List<float> rollingMbpsReceived = new List<float>();
        List<float> rollingMbpsSent = new List<float>();
        List<float> rollingMBpsWrittenFixedDisk = new List<float>();
        List<float> rollingMBpsReadFixedDisk = new List<float>();
        List<float> rollingMBpsWrittenRemovableDisk = new List<float>();
        List<float> rollingMBpsReadRemovableDisk = new List<float>();
        ResourceUsageAggregator resourceAggregator;

        /// <summary>
        /// Reads the preferences store on every access and filters for records of type
        /// "CMSArchiveTimestamp". The range is not cached, so the result always reflects the latest
        /// Update or Add done by the archive command handler.
        /// </summary>
        public Range<DateTime> LastArchive
        {
            get
            {
                var storedpreferences = All.AllStores[Stores.Preferences].All(new ControlPreference()).Where<ControlPreference>(c => c.PreferenceType == "CMSArchiveTimestamp");
                if (storedpreferences.Any())
                {
                    // If several matching records exist, only the first one found is used, both
                    // here and when the handler updates an existing record.
                    return new Range<DateTime>(storedpreferences.First().Start, storedpreferences.First().End);
                }
                else
                {
                    // With no stored record, the range is MinValue to MinValue, so any real
                    // archive end compares as later and the first archive notification is always
                    // saved.
                    return new Range<DateTime>(DateTime.MinValue, DateTime.MinValue);
                }
            }
        }

        DateTime lastArchiveEnd = DateTime.MinValue;

        public ResourceUsageService (ResourceUsageAggregator resourceAggregator, IPoller poller)
        {
            this.poller = poller;
            this.resourceAggregator = resourceAggregator;
            // Fixes the disk window size once. Changing minimumDiskWriteIntervalMinutes after
            // construction does not resize the buffers.
            diskAveragesBuffer = minimumDiskWriteIntervalMinutes * 60;
        }

        /// <summary>
        /// Registers CollectMeasurements as the loop body before starting the poller, so the first
        /// tick already has a callback to run.
        /// </summary>
        public void Start()
        {
            poller.Loop(CollectMeasurements);
            poller.Start();

            // Receives archive ranges as untyped objects. A range is saved only when it ends later
            // than the stored one, so stored archive time only moves forward.
            UI.AddApplicationCommandBinding(NormevexCommands.CMSDatabaseArchived, ( Guid ownerId, Object archiveRangeIn) =>
            {
                try
                {
                    // The as cast gives null for any argument that is not a Range<DateTime>, and
                    // such calls fall through without touching the store.
                    var archiveRange = archiveRangeIn as Range<DateTime>;
                    if (archiveRange.IsNotNull())
                    {
                        // Example: stored end 10:00, incoming end 09:30, so nothing is written. An
                        // incoming end of 10:30 overwrites both Start and End of the stored
                        // record.
                        if (archiveRange.End > LastArchive.End)
                        {
                            var storedpreferences = All.AllStores[Stores.Preferences].All(new ControlPreference()).Where<ControlPreference>(c => c.PreferenceType == "CMSArchiveTimestamp");
                            ControlPreference archiveRangePreference = null;
                            if (storedpreferences.Any())
                            {
                                archiveRangePreference = storedpreferences.First();
                                archiveRangePreference.Start = archiveRange.Start;
                                archiveRangePreference.End = archiveRange.End;

                                // Changes the existing record in place and then writes it back,
                                // keeping its Id.
                                All.AllStores[Stores.Preferences].Update(archiveRangePreference);
                            }
                            else
                            {
                                archiveRangePreference = new ControlPreference
                                {
                                    Id = Guid.NewGuid(),
                                    PreferenceType = "CMSArchiveTimestamp",
                                    Start = archiveRange.Start,
                                    End = archiveRange.End
                                };

                                // The first archive ever seen creates the record with a new Guid.
                                // Later ranges take the Update branch above.
                                All.AllStores[Stores.Preferences].Add(archiveRangePreference);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any store or cast failure is logged and swallowed, so the command binding
                    // keeps working for later notifications.
                    Log.AtError("Error storing archive timestamp. " + Environment.NewLine + e.Message);
                }
            });
        }

        /// <summary>
        /// Reads the DaysRemainingHD diagnostic value and reports true when it is zero or negative.
        /// A value published as zero with NoData status also counts as overwriting.
        /// </summary>
        public bool IsOverwriting
        {
            get
            {
                float daysRemaining = Diagnostics.GetMapValue<Data>(DiagnosticsDataType.DaysRemainingHD.Name()).Value;

                return (daysRemaining <= 0);
            }
        }

        /// <summary>
        /// Runs once per poller tick. It gathers counter instances and always calls both handlers,
        /// so each tick publishes every diagnostic either as a fresh Valid average or as zero
        /// NoData.
        /// </summary>
        void CollectMeasurements()
        {
            // Before the aggregator has any counters, the tick returns without publishing, and the
            // diagnostics keep whatever values they had before.
            if (resourceAggregator.Counters.IsNull())
            {
                return;
            }

            // disk counters
            ConcurrentDictionary<string, float> fixedDiskWritten = null;
            // Each counter name maps to a dictionary of instance name to latest value. TryGetValue
            // leaves the out variable null when the counter name is missing.
            resourceAggregator.Counters.TryGetValue("Disk Write Bytes/sec", out fixedDiskWritten);
            ConcurrentDictionary<string, float> fixedDiskRead = null;
            resourceAggregator.Counters.TryGetValue("Disk Read Bytes/sec", out fixedDiskRead);

            // The defaults have a null key, which the handlers treat as "no reading" and publish
            // as NoData.
            KeyValuePair<string, float> fixedDiskWrittenKeyValuePair = new KeyValuePair<string, float>(null, 0);
            KeyValuePair<string, float> fixedDiskReadKeyValuePair = new KeyValuePair<string, float>(null, 0);
            KeyValuePair<string, float> removableDiskWrittenKeyValuePair = new KeyValuePair<string, float>(null, 0);
            KeyValuePair<string, float> removableDiskReadKeyValuePair = new KeyValuePair<string, float>(null, 0);

            // Disk instances are looked up only when both the write and read counters exist. If
            // either is missing, all four disk channels fall back to NoData.
            if (fixedDiskWritten.IsNotNull() && fixedDiskRead.IsNotNull())
            {
                // Instances are matched by substring, so a key such as one containing "Fixed"
                // picks the hard-disk sample and "Removable" the other. FirstOrDefault returns a
                // null-keyed pair when nothing matches.
                fixedDiskWrittenKeyValuePair = fixedDiskWritten.FirstOrDefault(item => item.Key.Contains("Fixed"));
                fixedDiskReadKeyValuePair = fixedDiskRead.FirstOrDefault(item => item.Key.Contains("Fixed"));
                removableDiskWrittenKeyValuePair = fixedDiskWritten.FirstOrDefault(item => item.Key.Contains("Removable"));
                removableDiskReadKeyValuePair = fixedDiskRead.FirstOrDefault(item => item.Key.Contains("Removable"));
            }

            // ethernet counters
            ConcurrentDictionary<string, float> ethernetSent = null;
            ConcurrentDictionary<string, float> ethernetReceived = null;
            ConcurrentDictionary<string, float> ethernetCurrentBandwidth = null;

            resourceAggregator.Counters.TryGetValue("Bytes Sent/sec", out ethernetSent);
            resourceAggregator.Counters.TryGetValue("Bytes Received/sec", out ethernetReceived);
            resourceAggregator.Counters.TryGetValue("Current Bandwidth", out ethernetCurrentBandwidth);

            KeyValuePair<string, float> ethernetSentKeyValuePair = new KeyValuePair<string, float>(null, 0);
            KeyValuePair<string, float> ethernetReceivedKeyValuePair = new KeyValuePair<string, float>(null, 0);
            KeyValuePair<string, float> ethernetCurrentBandwidthKeyValuePair = new KeyValuePair<string, float>(null, 0);

            // All three ethernet counters must exist, because the rate calculation needs both a
            // byte count and the current bandwidth.
            if (ethernetSent.IsNotNull() && ethernetReceived.IsNotNull() && ethernetCurrentBandwidth.IsNotNull())
            {
                // Takes whichever instance the dictionary enumerates first, so only one adapter
                // feeds these diagnostics.
                ethernetSentKeyValuePair = ethernetSent.FirstOrDefault();
                ethernetReceivedKeyValuePair = ethernetReceived.FirstOrDefault();
                ethernetCurrentBandwidthKeyValuePair = ethernetCurrentBandwidth.FirstOrDefault();
            }

            // The handlers are independent, so the ethernet and disk publishing order does not
            // affect the values.
            HandleEthernetCounters(ethernetSentKeyValuePair, ethernetReceivedKeyValuePair, ethernetCurrentBandwidthKeyValuePair);
            HandleDiskCounters(fixedDiskWrittenKeyValuePair, fixedDiskReadKeyValuePair, removableDiskWrittenKeyValuePair, removableDiskReadKeyValuePair);
        }

        double GetDaysReamining (int driveFreeSpaceMB, float diskWrittenRateHDMBps)
        {
            double daysRemaining = 0;
            int numberofSecondsInDay = 24 * 60 * 60;

            if (driveFreeSpaceMB != 0)
            {
                float deleteRateMB = diskWrittenRateHDMBps * numberofSecondsInDay;
                daysRemaining = driveFreeSpaceMB / deleteRateMB;
            }

            return daysRemaining;
        }

        double GetTotalDaysCapacity(int totalAvailableDriveSizeMB, float diskWrittenRateHDMBps)
        {
            int numberofDaysPerYear = 365;
            return numberofDaysPerYear;
        }

        void SetDaysRemainingHD()
        {
            var daysRemainingForHDStatus = Diagnostics.GetMapValue<Data>(DiagnosticsDataType.DataRangeHD.Name());
            var freeSpaceinMBForHD = Diagnostics.GetMapValue<Data>(DiagnosticsDataType.FreeSpaceInMBHD.Name());
            var totalDriveSizeinMBForHD = Diagnostics.GetMapValue<Data>(DiagnosticsDataType.HDDiskTotalSize.Name());
            var diskWrittenRateForHD = Diagnostics.GetMapValue<Data>(DiagnosticsDataType.DiskWrittenRateHD.Name());

            if (daysRemainingForHDStatus.IsNotNull() && freeSpaceinMBForHD.IsNotNull() && totalDriveSizeinMBForHD.IsNotNull() && totalDriveSizeinMBForHD.Value != 0 && daysRemainingForHDStatus.Status != (uint)DataStatus.NotCollected)
            {
                var daysRemaining = GetDaysReamining(freeSpaceinMBForHD.Value.ToInt(), diskWrittenRateForHD.Value);
                var daysCapacityTotal = GetTotalDaysCapacity(totalDriveSizeinMBForHD.Value.ToInt(), diskWrittenRateForHD.Value);

                Diagnostics.Set(DiagnosticsDataType.DaysRemainingHD.Name(), daysRemaining.ToData(DataStatus.Valid));
                Diagnostics.Set(DiagnosticsDataType.TotalDaysRemainingHD.Name(), daysCapacityTotal.ToData(DataStatus.Valid));
            }
            else
            {
                Diagnostics.Set(DiagnosticsDataType.DaysRemainingHD.Name(), 0f.ToData(DataStatus.NoData));
                Diagnostics.Set(DiagnosticsDataType.TotalDaysRemainingHD.Name(), 0f.ToData(DataStatus.NoData));
            }
        }

        void SetDaysRemainingSD()
        {
            var daysRemainingForHDStatus = Diagnostics.GetMapValue<Data>(DiagnosticsDataType.DataRangeSD.Name());
            var freeSpaceinMBForHD = Diagnostics.GetMapValue<Data>(DiagnosticsDataType.FreeSpaceInMBSD.Name());
            var totalDriveSizeinMBForHD = Diagnostics.GetMapValue<Data>(DiagnosticsDataType.SDDiskTotalSize.Name());
            var diskWrittenRateForHD = Diagnostics.GetMapValue<Data>(DiagnosticsDataType.DiskWrittenRateSD.Name());

            if (daysRemainingForHDStatus.IsNotNull() && freeSpaceinMBForHD.IsNotNull() && totalDriveSizeinMBForHD.IsNotNull() && totalDriveSizeinMBForHD.Value != 0 && daysRemainingForHDStatus.Status != (uint)DataStatus.NotCollected)
            {
                var daysRemaining = GetDaysReamining(freeSpaceinMBForHD.Value.ToInt(), diskWrittenRateForHD.Value);
                var daysCapacityTotal = GetTotalDaysCapacity(totalDriveSizeinMBForHD.Value.ToInt(), diskWrittenRateForHD.Value);

                Diagnostics.Set(DiagnosticsDataType.DaysRemainingSD.Name(), daysRemaining.ToData(DataStatus.Valid));
                Diagnostics.Set(DiagnosticsDataType.TotalDaysRemainingSD.Name(), daysCapacityTotal.ToData(DataStatus.Valid));
            }
            else
            {
                Diagnostics.Set(DiagnosticsDataType.DaysRemainingSD.Name(), 0f.ToData(DataStatus.NoData));
                Diagnostics.Set(DiagnosticsDataType.TotalDaysRemainingSD.Name(), 0f.ToData(DataStatus.NoData));
            }
        }

        /// <summary>
        /// Publishes sent and received rates only when all three inputs have a key and none equals
        /// the aggregator's INACTIVE marker. The NaN guard also rejects 0 bytes with 0 bandwidth,
        /// since 0/0 is NaN. Sent and received share the same bandwidth value.
        /// </summary>
        private void HandleEthernetCounters(KeyValuePair<string, float> ethernetSent, KeyValuePair<string, float> ethernetReceived, KeyValuePair<string, float> ethernetCurrentBandwidth)
        {
            if (ethernetSent.Key.IsNotNull() &&
                ethernetSent.Value != ResourceUsageAggregator.INACTIVE &&
                ethernetReceived.Key.IsNotNull() &&
                ethernetReceived.Value != ResourceUsageAggregator.INACTIVE &&
                ethernetCurrentBandwidth.Key.IsNotNull() &&
                ethernetCurrentBandwidth.Value != ResourceUsageAggregator.INACTIVE &&
                !float.IsNaN(MbpsCalculation(ethernetSent.Value, ethernetCurrentBandwidth.Value)))
            {
                float ethernetMbpsSent = MbpsCalculation(ethernetSent.Value, ethernetCurrentBandwidth.Value);
                AddToBuffer(rollingMbpsSent, ethernetMbpsSent);
                RollBuffer(rollingMbpsSent, ethernetAveragesBuffer);
                // The published rate is the mean over the rolling list, not the latest sample. The
                // NaN guard above keeps NaN samples out of the list so the average stays defined.
                ethernetMbpsSent = rollingMbpsSent.Average();

                float ethernetMbpsReceived = MbpsCalculation(ethernetReceived.Value, ethernetCurrentBandwidth.Value);
                AddToBuffer(rollingMbpsReceived, ethernetMbpsReceived);
                RollBuffer(rollingMbpsReceived, ethernetAveragesBuffer);
                ethernetMbpsReceived = rollingMbpsReceived.Average();

                // The bandwidth bucket is derived from the averaged rate, so it changes only as
                // the rolling mean crosses the threshold.
                float ethernetSentBW = GetDynamicBandwidthEthernet(ethernetMbpsSent, DiagnosticsDataType.EthrAdptrSentRate);
                float ethernetReceivedBW = GetDynamicBandwidthEthernet(ethernetMbpsReceived, DiagnosticsDataType.EthrAdptRcvedRate);

                Diagnostics.Set(DiagnosticsDataType.EthAdptrSentBndwth.Name(), ethernetSentBW.ToData(DataStatus.Valid));
                Diagnostics.Set(DiagnosticsDataType.EthAdptrRcvdBndwth.Name(), ethernetReceivedBW.ToData(DataStatus.Valid));
                Diagnostics.Set(DiagnosticsDataType.EthrAdptrSentRate.Name(), ethernetMbpsSent.ToData(DataStatus.Valid));
                Diagnostics.Set(DiagnosticsDataType.EthrAdptRcvedRate.Name(), ethernetMbpsReceived.ToData(DataStatus.Valid));
            }
            else
            {
                // Any missing or inactive input zeroes all four ethernet diagnostics together,
                // while the rolling lists keep their earlier samples.
                Diagnostics.Set(DiagnosticsDataType.EthAdptrSentBndwth.Name(), 0f.ToData(DataStatus.NoData));
                Diagnostics.Set(DiagnosticsDataType.EthAdptrRcvdBndwth.Name(), 0f.ToData(DataStatus.NoData));
                Diagnostics.Set(DiagnosticsDataType.EthrAdptrSentRate.Name(), 0f.ToData(DataStatus.NoData));
                Diagnostics.Set(DiagnosticsDataType.EthrAdptRcvedRate.Name(), 0f.ToData(DataStatus.NoData));
            }
        }

        /// <summary>
        /// Returns 100 by default. It returns 1000 only when a diagnostic measurement with index
        /// equal to rateOwner exists, and its unit converts the value to under 1000 kbps.
        /// </summary>
        float GetDynamicBandwidthEthernet(float megaBitsPerSecond, DiagnosticsDataType rateOwner)
        {
            float bandwidth = 100;

            if (Diagnostics.diagnosticMeasurements.IsNotNull())
            {
                // Measurements are matched by their Index against the enum's integer value.
                var measurement = Diagnostics.diagnosticMeasurements.FirstOrDefault(item => item.Index == (int)rateOwner);

                if (measurement.IsNotNull())
                {
                    if (rateOwner == DiagnosticsDataType.EthrAdptrSentRate || rateOwner == DiagnosticsDataType.EthrAdptRcvedRate)
                    {
                        var unit = measurement.Unit;

                        // Treats the incoming value as being in the measurement's own unit and
                        // converts it into kbpsUnit.
                        var rateInKbps = unit.ConvertTo(megaBitsPerSecond, kbpsUnit);

                        // Example: 0.5 in a megabit-per-second unit converts to 500 kbps, giving
                        // 1000. A value of 2 converts to 2000 kbps, giving 100.
                        if (rateInKbps < 1000)
                        {
                            bandwidth = 1000;
                        }
                        else
                        {
                            bandwidth = 100;
                        }
                    }
                }
            }

            return bandwidth;
        }

        /// <summary>
        /// Handles four channels independently: hard-disk write, hard-disk read, removable write
        /// and removable read. Each channel publishes Valid or NoData on its own, so one inactive
        /// channel does not blank the others.
        /// </summary>
        private void HandleDiskCounters(KeyValuePair<string, float> fixedDiskWritten, KeyValuePair<string, float> fixedDiskRead, KeyValuePair<string, float> removableDiskWritten, KeyValuePair<string, float> removableDiskRead)
        {

            // A null key means the instance was not found in CollectMeasurements. INACTIVE is the
            // aggregator's marker for a counter with no current reading.
            if (fixedDiskWritten.Key.IsNotNull() && fixedDiskWritten.Value != ResourceUsageAggregator.INACTIVE)
            {
                float fixedDiskWrittenMBps = GetMBpsDataRateCalculation(fixedDiskWritten.Value);
                AddToBuffer(rollingMBpsWrittenFixedDisk, fixedDiskWrittenMBps);
                RollBuffer(rollingMBpsWrittenFixedDisk, diskAveragesBuffer);
                // The average spans up to diskAveragesBuffer samples, 360 by default, so disk
                // rates react much more slowly than ethernet rates, which use 100 samples.
                fixedDiskWrittenMBps = rollingMBpsWrittenFixedDisk.Average();

                // The bucket comes from the smoothed MB/s value.
                float fixedDiskBandwidth = GetDynamicBandwidthDisk(fixedDiskWrittenMBps, DiagnosticsDataType.DiskWrittenRateHD);

                Diagnostics.Set(DiagnosticsDataType.WrittenBndwthHD.Name(), fixedDiskBandwidth.ToData(DataStatus.Valid));
                Diagnostics.Set(DiagnosticsDataType.DiskWrittenRateHD.Name(), fixedDiskWrittenMBps.ToData(DataStatus.Valid));
            }
            else
            {
                // Zeroes only this channel's pair of diagnostics.
                Diagnostics.Set(DiagnosticsDataType.WrittenBndwthHD.Name(), 0f.ToData(DataStatus.NoData));
                Diagnostics.Set(DiagnosticsDataType.DiskWrittenRateHD.Name(), 0f.ToData(DataStatus.NoData));
            }

            if (fixedDiskRead.Key.IsNotNull() && fixedDiskRead.Value != ResourceUsageAggregator.INACTIVE)
            {
                float fixedDiskReadMBps = GetMBpsDataRateCalculation(fixedDiskRead.Value);
                AddToBuffer(rollingMBpsReadFixedDisk, fixedDiskReadMBps);
                RollBuffer(rollingMBpsReadFixedDisk, diskAveragesBuffer);
                fixedDiskReadMBps = rollingMBpsReadFixedDisk.Average();
                float fixedDiskBandwidth = GetDynamicBandwidthDisk(fixedDiskReadMBps, DiagnosticsDataType.DiskReadRateHD);

                Diagnostics.Set(DiagnosticsDataType.ReadBndwthHD.Name(), fixedDiskBandwidth.ToData(DataStatus.Valid));
                Diagnostics.Set(DiagnosticsDataType.DiskReadRateHD.Name(), fixedDiskReadMBps.ToData(DataStatus.Valid));
            }
            else
            {
                Diagnostics.Set(DiagnosticsDataType.ReadBndwthHD.Name(), 0f.ToData(DataStatus.NoData));
                Diagnostics.Set(DiagnosticsDataType.DiskReadRateHD.Name(), 0f.ToData(DataStatus.NoData));
            }

            if (removableDiskWritten.Key.IsNotNull() && removableDiskWritten.Value != ResourceUsageAggregator.INACTIVE)
            {
                float removableDiskWrittenMBps = GetMBpsDataRateCalculation(removableDiskWritten.Value);
                AddToBuffer(rollingMBpsWrittenRemovableDisk, removableDiskWrittenMBps);
                RollBuffer(rollingMBpsWrittenRemovableDisk, diskAveragesBuffer);
                removableDiskWrittenMBps = rollingMBpsWrittenRemovableDisk.Average();
                float removableDiskBandwidth = GetDynamicBandwidthDisk(removableDiskWrittenMBps, DiagnosticsDataType.DiskWrittenRateSD);

                Diagnostics.Set(DiagnosticsDataType.WrittenBndwthSD.Name(), removableDiskBandwidth.ToData(DataStatus.Valid));
                Diagnostics.Set(DiagnosticsDataType.DiskWrittenRateSD.Name(), removableDiskWrittenMBps.ToData(DataStatus.Valid));
            }
            else
            {
                Diagnostics.Set(DiagnosticsDataType.WrittenBndwthSD.Name(), 0f.ToData(DataStatus.NoData));
                Diagnostics.Set(DiagnosticsDataType.DiskWrittenRateSD.Name(), 0f.ToData(DataStatus.NoData));
            }

            if (removableDiskRead.Key.IsNotNull() && removableDiskRead.Value != ResourceUsageAggregator.INACTIVE)
            {
                float removableDiskReadMBps = GetMBpsDataRateCalculation(removableDiskRead.Value);
                AddToBuffer(rollingMBpsReadRemovableDisk, removableDiskReadMBps);
                RollBuffer(rollingMBpsReadRemovableDisk, diskAveragesBuffer);
                removableDiskReadMBps = rollingMBpsReadRemovableDisk.Average();
                float removableDiskBandwidth = GetDynamicBandwidthDisk(removableDiskReadMBps, DiagnosticsDataType.DiskReadRateSD);

                Diagnostics.Set(DiagnosticsDataType.ReadBndwthSD.Name(), removableDiskBandwidth.ToData(DataStatus.Valid));
                Diagnostics.Set(DiagnosticsDataType.DiskReadRateSD.Name(), removableDiskReadMBps.ToData(DataStatus.Valid));
            }
            else
            {
                Diagnostics.Set(DiagnosticsDataType.ReadBndwthSD.Name(), 0f.ToData(DataStatus.NoData));
                Diagnostics.Set(DiagnosticsDataType.DiskReadRateSD.Name(), 0f.ToData(DataStatus.NoData));
            }
        }

        /// <summary>
        /// Uses a fixed 1 MB/s threshold with no unit lookup. Any rateOwner outside the four
        /// disk-rate types gets the default of 100.
        /// </summary>
        float GetDynamicBandwidthDisk(float megaBytesPerSecond, DiagnosticsDataType rateOwner)
        {
            float bandwidth = 100;

            if (rateOwner == DiagnosticsDataType.DiskWrittenRateHD || rateOwner == DiagnosticsDataType.DiskReadRateHD || rateOwner == DiagnosticsDataType.DiskWrittenRateSD || rateOwner == DiagnosticsDataType.DiskReadRateSD)
            {
                float rateInMBps = megaBytesPerSecond;

                // Example: an average of 0.4 MB/s gives 1000, and 1.0 MB/s or more gives 100.
                if (rateInMBps < 1)
                {
                    bandwidth = 1000;
                }
                else
                {
                    bandwidth = 100;
                }
            }

            return bandwidth;
        }

        /// <summary>
        /// Uses decimal megabytes. Example: 5,000,000 bytes/s becomes 5 MB/s.
        /// </summary>
        static float GetMBpsDataRateCalculation(float bytesPerSecond)
        {
            return bytesPerSecond / (1000 * 1000);
        }

        /// <summary>
        /// Removes at most one element per call. Because every RollBuffer follows a single
        /// AddToBuffer, the list never grows past bufferMax.
        /// </summary>
        void RollBuffer(List<float> rolling, int bufferMax)
        {
            if (rolling.Count > bufferMax)
            {
                // The last element is the oldest sample, since new samples are inserted at index
                // 0.
                rolling.RemoveAt(rolling.Count() - 1);
            }
        }

        void AddToBuffer(List<float> rolling, float calc)
        {
            // Inserting at the front shifts every existing element, so each call costs time in
            // proportion to the list length.
            rolling.Insert(0, calc);
        }

        Unit mbpsUnit = CoreConfigurationHelper.GetUnit(Unit.MegaBitsPerSecondId);
        /// <summary>
        /// Target unit for the conversion in GetDynamicBandwidthEthernet. Field initializers run
        /// before the constructor body, so it is set before Start.
        /// </summary>
        Unit kbpsUnit = CoreConfigurationHelper.GetUnit(Unit.KiloBitsPerSecondId);
        Unit MBpsUnit = CoreConfigurationHelper.GetUnit(Unit.MegaBytesPerSecondId);
        Unit KBpsUnit = CoreConfigurationHelper.GetUnit(Unit.KiloBytesPerSecondId);

        /// <summary>
        /// Multiplies bytes by 8 to get bits, divides by the bandwidth value, and scales by 100.
        /// Example: 1,250,000 bytes/s against a bandwidth of 100,000,000 gives 10,000,000 /
        /// 100,000,000 × 100 = 10.
        /// </summary>
        static float MbpsCalculation(float bytesSentPerSecond, float currentBandwidth)
        {
            return ((bytesSentPerSecond * 8f) / currentBandwidth) * 100f;
        }

        float RemoveOutliersAndAverage(List<float> data)
        {
            var stdDev = data.StandardDeviation();
            var mean = data.Mean();
            List<float> lowValueFiltered = new List<float>();
            foreach (float item in data)
            {
                if (item > mean - 2 * stdDev)
                {
                    lowValueFiltered.Add(item);
                }
            }
            List<float> HighValuesFiltered = new List<float>();
            foreach (float item in lowValueFiltered)
            {
                if (item < mean + 2 * stdDev)
                {
                    HighValuesFiltered.Add(item);
                }
            }
            if (HighValuesFiltered.Count > 0)
            {
                return HighValuesFiltered.Average();
            }
            return 0f;
        }
    }
}
