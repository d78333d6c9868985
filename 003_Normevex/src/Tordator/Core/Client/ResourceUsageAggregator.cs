/*
 * Samples a fixed disk, an inserted removable drive and one wired network adapter through Windows
 * performance counters, and publishes the latest readings in Counters. The constructor creates the
 * LogicalDisk and Network Adapter categories on a background task and hooks the drive and store
 * events. Sampling does not begin until the online store raises NewDatabase, which picks the
 * adapter, registers instances and starts the poller. Drive events add or deactivate the removable
 * drive's counters while the poller reads them, so categoryInstances and the per-instance counter
 * lists are read and changed under categoryCountersLock.
 */
namespace Tordator.Core.Client
{
    using System;
    using System.Diagnostics;
    using System.Net.NetworkInformation;
    using System.Linq;
    using System.Collections.Generic;
    using System.IO;
    using System.Collections.Concurrent;
    using System.Threading.Tasks;
    using Normevex.Core;
    using Normevex.Core.Extensions;
    using Normevex.Core.Interfaces;
    using Normevex.Core.Threading;
    using Normevex.Core.Updates;

    public class ResourceUsageAggregator
    {
        public ResourceUsageAggregator
        (
            IRemovableDriveDetector driveDetector,
            IStore onlineStore
        )
        {
            this.onlineStore = onlineStore;
            // The poller is created here but is only given its loop and started in
            // OnlineStoreNewDatabase.
            poller = new Poller(1000, "Resource Usage Poller");
            this.driveDetector = driveDetector;
            categoryInstances = new Dictionary<PerformanceCounterCategory, List<CategoryInstance>>();
            // AddInstanceCounters keeps only counters whose CounterName equals one of these, and
            // the same list filters both categories.
            relavantCounters = new List<string>()
                               {
                                   DiskBytesWrittenPerSecond, DiskReadBytesPerSecond, BytesReceivedPerSecond, BytesSentPerSecond, CurrentBandwidth
                               };

            if (this.driveDetector.IsNotNull())
            {
                this.driveDetector.ReadyRemovableDriveInserted += DriveInserted;
                this.driveDetector.ReadyRemovableDriveRemoved += DriveRemoved;
            }

            // Runs before the store subscription so the categories are normally set by the time
            // NewDatabase arrives; either one may still be null if creation failed or timed out.
            AttemptAddPeformanceCounters();

            if (this.onlineStore.IsNotNull())
            {
                this.onlineStore.NewDatabase += OnlineStoreNewDatabase;
            }
        }

        private void AttemptAddPeformanceCounters()
        {
            // Category creation can hang, so it runs on a pool task that the constructor waits on
            // for at most one second.
            var task = Task.Run(() =>
                        {
                            try
                            {
                                this.logicalDiskCategory = new PerformanceCounterCategory("LogicalDisk");
                                this.ethernetCategory = new PerformanceCounterCategory("Network Adapter");

                                Log.AtWarning("Logical Disk & Network Adapter performance counter categories set.");
                            }
                            catch (Exception error)
                            {
                                error.Log(error.Message);
                            }
                        });

                var waitTimeSpan = TimeSpan.FromMilliseconds(1000);
                var isDone = task.Wait(waitTimeSpan);
                // A timeout does not cancel the task, which may still assign the category fields
                // after the constructor returns, or fail and only log.
                if (!isDone)
                {
                    Log.AtError("Initialization of performance counter categories failed possibly due to a faulty device.");
                }
        }

        private void OnlineStoreNewDatabase()
        {
            // The adapter name is static, so once any instance has chosen an adapter, every later
            // NewDatabase on any instance returns here; if none was found, the next event repeats
            // the whole setup.
            if (ethernetAdapterName.IsNotNullOrEmpty()) return;

            // The first adapter whose name and description mention none of Virtual, Loopback,
            // Bluetooth or Wi-Fi is used. If no adapter qualifies, only the disk is sampled.
            var ethernetAdapter = NetworkInterface.GetAllNetworkInterfaces()
                                                    .Where(adapt =>
                                                               !adapt.Name.Contains("Virtual")
                                                               && !adapt.Description.Contains("Virtual")
                                                               && !adapt.Name.Contains("Loopback")
                                                               && !adapt.Description.Contains("Loopback")
                                                               && !adapt.Name.Contains("Bluetooth")
                                                               && !adapt.Description.Contains("Bluetooth")
                                                               && !adapt.Name.Contains("Wi-Fi")
                                                               && !adapt.Description.Contains("Wi-Fi"))
                                                    .FirstOrDefault();

            // The adapter's Description, not its Name, is what gets matched against the
            // performance counter instance names.
            ethernetAdapterName = ethernetAdapter != null ? ethernetAdapter.Description : null;

            // The fixed disk is always D:, added only if that drive's root exists.
            CoreExtensions.If(logicalDiskCategory.IsNotNull(), () => { AddCategoryAndCounters_LogicalDisk(fixedDiskName, false); });
            CoreExtensions.If(ethernetCategory.IsNotNull(), () => { AddCategoryAndCounters_EthernetAdapter(ethernetAdapterName); } );

            // Counters must exist before the poller starts, since CollectCounterValues indexes it
            // on every tick.
            Counters = new ConcurrentDictionary<string, ConcurrentDictionary<string, float>>();
            poller.Loop(CollectCounterValues);
            poller.Start();
        }

        public ConcurrentDictionary<string, ConcurrentDictionary<string, float>> Counters { get; set; }

        private void AddCategoryAndCounters_LogicalDisk(string diskName, bool removable)
        {
            CategoryInstance categoryInstance = null;
            // diskName carries no trailing backslash, so "D:" is tested as "D:\"; a missing drive
            // adds nothing.
            if (Directory.Exists(diskName + @"\"))
            {
                categoryInstance = AddCategoryInstance(logicalDiskCategory, diskName, removable ? DiskRemovableId : DiskFixedId);
                AddInstanceCounters(logicalDiskCategory, categoryInstance);
            }
        }

        private void AddCategoryAndCounters_EthernetAdapter(string adapterName)
        {
            // The guard reads the static field, and the only caller passes that same field as
            // adapterName.
            if (ethernetAdapterName.IsNotNullOrEmpty())
            {
                var categoryInstance = AddCategoryInstance(ethernetCategory, adapterName, EthernetAdapterUserName);
                AddInstanceCounters(ethernetCategory, categoryInstance);
            }
        }

        private CategoryInstance AddCategoryInstance(PerformanceCounterCategory category, string systemName, string alias)
        {
            CategoryInstance instance = null;
            lock (categoryCountersLock)
            {
                if (category.IsNotNull())
                {
                    if (!categoryInstances.ContainsKey(category) || categoryInstances[category].IsNull()) categoryInstances[category] = new List<CategoryInstance>();
                    var perfCounterCategoryName = LookupPerformanceCounterCategoryName(category, systemName);
                    instance = CategoryInstance.Create(perfCounterCategoryName, systemName, alias);

                    // Duplicates are detected by performance counter instance name only, so
                    // reinserting the same removable drive returns the existing instance and its
                    // Counter list instead of adding a second.
                    var matching = categoryInstances[category].FirstOrDefault(item => item.PerformanceCounterInstanceName == instance.PerformanceCounterInstanceName);
                    if(matching.IsNull()) categoryInstances[category].Add(instance);
                    else instance = matching;
                }
            }
            return instance;
        }

        /// <summary>
        /// Maps a system name such as "D:" or an adapter description to the category instance name
        /// with the lowest StringDistance to it. OrderBy is stable, so ties go to the name listed
        /// first by GetInstanceNames, and a category with no instances makes First throw.
        /// </summary>
        private static string LookupPerformanceCounterCategoryName(PerformanceCounterCategory category, string systemName)
        {
            var instanceMappingCollection = new List<Tuple<int, string>>();
            var instances = category.GetInstanceNames();
            foreach (var instance in instances)
            {
                instanceMappingCollection.Add(new Tuple<int, string>(instance.StringDistance(systemName), instance));
            }

            var instancesByDistance = instanceMappingCollection.OrderBy(item => item.Item1).ToList();
            var closestInstance = instancesByDistance.First();
            return closestInstance.Item2;
        }

        private void AddInstanceCounters(PerformanceCounterCategory category, CategoryInstance instance)
        {
            lock (categoryCountersLock)
            {
                if (category.IsNotNull())
                {
                    // Counters already on the instance are reactivated rather than duplicated,
                    // which is how a reinserted removable drive resumes sampling.
                    var counters = category.GetCounters(instance.PerformanceCounterInstanceName);
                    foreach (var counterChoice in counters)
                    {
                        if (relavantCounters.Contains(counterChoice.CounterName))
                        {
                            var matching = instance.Counters.FirstOrDefault(cntr => cntr.PerformanceCounter.CounterName == counterChoice.CounterName);
                            if (matching.IsNull()) instance.Counters.Add(new Counter(counterChoice, true));
                            else matching.Active = true;
                        }
                    }
                }
            }
        }

        private void RemoveCategoryInstance(PerformanceCounterCategory category, string systemName)
        {
            lock(categoryCountersLock)
            {
                if(category.IsNotNull())
                {
                    // Counters are only deactivated, never removed, so the poller keeps writing
                    // INACTIVE under the drive's key. The dictionary indexer throws if the
                    // category has no entry yet, and DriveRemoved's catch logs that.
                    var categoryRemoval = (from categoryInstance in categoryInstances[category]
                                            where categoryInstance.SystemName == systemName
                                            select categoryInstance);

                    foreach(var catRemoval in categoryRemoval)
                    {
                        foreach(var counter in catRemoval.Counters) counter.Active = false;
                    }
                }
            }
        }

        private void DriveInserted(object sender, DriveInfo readyRemovableDrive)
        {
            try
            {
                // Drive names arrive as "E:\" and are stored as "E:"; only one removable drive is
                // tracked, so a second insert replaces the remembered name.
                removableDriveName = readyRemovableDrive.Name.Replace(@"\", "");
                AddCategoryAndCounters_LogicalDisk(removableDriveName, true);
            }
            catch (Exception error)
            {
                error.Log("Failed to handle drive insert");
            }
        }

        private void DriveRemoved(object sender, DriveInfo readyRemovableDrive)
        {
            try
            {
                // Removal of any drive other than the remembered one is ignored.
                var confirmMatch = (readyRemovableDrive.Name.Replace(@"\", "") == removableDriveName);
                if (confirmMatch)
                {
                    RemoveCategoryInstance(logicalDiskCategory, removableDriveName);
                    removableDriveName = string.Empty;
                }
            }
            catch (Exception error)
            {
                error.Log("Failed to handle drive removed");
            }
        }

        private void CollectCounterValues()
        {
            // Holding the lock for the whole pass keeps the drive handlers from changing instance
            // and counter lists mid-iteration.
            lock(categoryCountersLock)
            {
                foreach (var category in categoryInstances.Keys)
                {
                    foreach (var instance in categoryInstances[category])
                    {
                        foreach (var counter in instance.Counters)
                        {
                            try
                            {
                                // Results are keyed first by counter name, then by system name and
                                // alias, for example Counters["Disk Read Bytes/sec"]["D: Fixed"].
                                if (!Counters.ContainsKey(counter.PerformanceCounter.CounterName) || Counters[counter.PerformanceCounter.CounterName].IsNull())
                                    Counters[counter.PerformanceCounter.CounterName] = new ConcurrentDictionary<string, float>();
                                if (counter.Active && category.InstanceExists(instance.PerformanceCounterInstanceName))
                                {
                                    // NextValue on a rate counter returns 0 on its first call, so
                                    // readings become meaningful from the second tick.
                                    Counters[counter.PerformanceCounter.CounterName][instance.SystemName + " " + instance.Alias] = counter.PerformanceCounter.NextValue();
                                }
                                else
                                {
                                    // Deactivated counters, and instances the category no longer
                                    // lists, report INACTIVE instead of a stale value.
                                    Counters[counter.PerformanceCounter.CounterName][instance.SystemName + " " + instance.Alias] = INACTIVE;
                                }
                            }
                            catch (Exception)
                            {
                                // category off-line? No action required, just don't update anything right now
                            }
                        }                        
                    }
                }
            }
        }

        #region Types
        /// <summary>
        /// One sampled instance of a category: its resolved performance counter instance name, the
        /// name it was requested by, the alias used in result keys, and its counters.
        /// </summary>
        internal class CategoryInstance
        {
            public static CategoryInstance Create(string performanceCounterInstanceName, string systemName, string alias)
            {
                var instance = new CategoryInstance()
                {
                    PerformanceCounterInstanceName = performanceCounterInstanceName,
                    SystemName = systemName,
                    Alias = alias
                };
                instance.Counters = new List<Counter>();                
                return instance;
            }

            public List<Counter> Counters { get; set; }

            public string PerformanceCounterInstanceName;
            public string SystemName;
            public string Alias;

            /// <summary>
            /// Equality uses the instance name and the system name; the duplicate check in
            /// AddCategoryInstance compares the instance name directly and does not call this.
            /// </summary>
            public override bool Equals(object obj)
            {
                var categoryInstance = (obj as CategoryInstance);
                return ((categoryInstance.PerformanceCounterInstanceName == this.PerformanceCounterInstanceName) && (categoryInstance.SystemName == this.SystemName));
            }

            public override int GetHashCode()
            {
                return base.GetHashCode();
            }
        }

        /// <summary>
        /// Wraps a performance counter with the Active flag that drive removal clears and
        /// AddInstanceCounters sets again.
        /// </summary>
        internal class Counter
        {
            public Counter(PerformanceCounter counter, bool active)
            {
                this.PerformanceCounter = counter;
                this.Active = active;
            }
            public PerformanceCounter PerformanceCounter { get; set; }
            public bool Active { get; set; }
        }
        #endregion

        #region Fields
        /// <summary>
        /// Each counter name must equal the Windows CounterName exactly to pass the
        /// relavantCounters filter.
        /// </summary>
        public const string BytesReceivedPerSecond = "Bytes Received/sec";
        public const string BytesSentPerSecond = "Bytes Sent/sec";
        public const string CurrentBandwidth = "Current Bandwidth";
        public const string DiskBytesWrittenPerSecond = "Disk Write Bytes/sec";
        public const string DiskReadBytesPerSecond = "Disk Read Bytes/sec";
        /// <summary>
        /// Fixed, Removable and Ethernet form the alias half of each result key.
        /// </summary>
        public const string DiskFixedId = "Fixed";
        public const string DiskRemovableId = "Removable";
        public const string EthernetAdapterUserName = "Ethernet";

        private IPoller poller;
        private PerformanceCounterCategory logicalDiskCategory;
        private PerformanceCounterCategory ethernetCategory;
        private string removableDriveName = string.Empty;
        private IRemovableDriveDetector driveDetector;
        private List<PerformanceCounterCategory> performanceCounterCategories;
        private Dictionary<PerformanceCounterCategory, List<CategoryInstance>> categoryInstances;
        private List<string> relavantCounters;
        /// <summary>
        /// Guards categoryInstances and every instance's Counters list.
        /// </summary>
        private object categoryCountersLock = new object();
        private static string ethernetAdapterName = null;
        private static string fixedDiskName = "D:";
        /// <summary>
        /// Sentinel written in place of a reading when a counter is inactive or its instance no
        /// longer exists.
        /// </summary>
        public static int INACTIVE = -99999;
        private IStore onlineStore;
        #endregion
    }
}
