using Autofac.Core;
using Autofac.Core.Activators.Reflection;
using Autofac.Core.Lifetime;
using Autofac.Core.Registration;
using Autofac.Integration.Wcf;
using ICSharpCode.SharpZipLib.Zip;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Wcf;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.CodeDom.Compiler;
using static Normevex.Core.Extensions.CoreExtensions;

namespace Normevex.Core.Collection
{
    /// <summary>
    /// One instance serves each client session and its calls may run concurrently, which is why
    /// snapshot reads go through _lock. Large record graphs are allowed, and exception detail is
    /// sent to clients in faults.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true, MaxItemsInObjectGraph = int.MaxValue)]
    public class RackService : IRack, IService, IClientService
    {
        /// <summary>
        /// The minimum rack version.
        /// </summary>
        private const int minimumRackVersion = 1;

        /// <summary>
        /// The maximum rack version.
        /// </summary>
        private const int maximumRackVersion = int.MaxValue;

        /// <summary>
        /// The max build version
        /// </summary>
        private const int MaxBuildVersion = 9999;

        /// <summary>
        /// The max minor version
        /// </summary>
        private const int MaxMinorVersion = 99;

        /// <summary>
        /// The max major version
        /// </summary>
        private const int MaxMajorVersion = 2146;

        /// <summary>
        /// The shift integer offset build version
        /// </summary>
        private const int ShiftIntOffsetBuildVersion = 1;

        /// <summary>
        /// The shift integer offset minor version
        /// </summary>
        private const int ShiftIntOffsetMinorVersion = 10000;

        /// <summary>
        /// The shift integer offset major version
        /// </summary>
        private const int ShiftIntOffsetMajorVersion = 1000000;

        /// <summary>
        /// The rack version.
        /// </summary>
        private int rackVersion = 0;

        /// <summary>
        /// The application version.
        /// </summary>
        private string applicationVersion;

        /// <summary>
        /// The store.
        /// </summary>
        protected IStore store;

        /// <summary>
        /// The memory store.
        /// </summary>
        protected IStore memoryStore;

        /// <summary>
        /// The event store.
        /// </summary>
        protected IStore eventStore;

        /// <summary>
        /// The snapshot counter.
        /// </summary>
        protected ulong snapshotCounter = ulong.MinValue;

        /// <summary>
        /// The last snapshot retrieved.
        /// </summary>
        protected ulong lastSnapshotRetrieved = ulong.MinValue;

        /// <summary>
        /// The request tolerance.
        /// </summary>
        protected ulong requestTolerance = 10;

        /// <summary>
        /// The client rack events
        /// </summary>
        private ClientEventsCollection<IRackEvents> clientRackEvents = new ClientEventsCollection<IRackEvents>();

        /// <summary>
        /// The client factory
        /// </summary>
        private Func<IRackEvents> clientFactory;

        /// <summary>
        /// The _lock
        /// </summary>
        private object _lock = new object();

        /// <summary>
        /// The rack buffer
        /// </summary>
        private ISetpointRackBuffer rackBuffer;

        /// <summary>
        /// Initializes a new instance of the <see cref="RackService"/> class.
        /// </summary>
        /// <param name="store">The store.</param>
        /// <param name="memoryStore">The memory store.</param>
        /// <param name="eventStore">The event store.</param>
        /// <param name="clientFactory">The client factory.</param>
        /// <param name="rackBuffer">The rack buffer.</param>
        /// <param name="appVersion">The application version</param>
        public RackService(IStore store, IStore memoryStore, IStore eventStore, Func<IRackEvents> clientFactory,
                           ISetpointRackBuffer rackBuffer, string appVersion)
        {
            this.store = store;

            this.memoryStore = memoryStore;

            this.eventStore = eventStore;
            this.clientFactory = clientFactory;
            this.rackBuffer = rackBuffer;

            applicationVersion = appVersion;
        }

        /// <summary>
        /// Gets or sets the last snapshot retrieval timestamp.
        /// </summary>
        /// <value>
        /// The last snapshot retrieval timestamp.
        /// </value>
        public DateTime LastSnapshotRetrievalTimestamp
        {
            get;
            set;
        }
        /// <summary>
        /// Gets the rack version.
        /// </summary>
        /// <value>
        /// The rack version.
        /// </value>
        public int RackVersion
        {
            get
            {
                var result = rackVersion;
                // When the application version parses, the value is derived from it and the
                // counter set in Start and bumped by store_NewDatabase is not returned. The
                // counter is only the fallback for an empty, short or unparsable version.
                if (applicationVersion.IsNotNullOrEmpty())
                {
                    try
                    {
                        var versionParts = applicationVersion.Split('.');
                        if (versionParts.Length >= 3)
                        {
                            var major = Convert.ToInt32(versionParts[0]);
                            var minor = Convert.ToInt32(versionParts[1]);
                            var build = Convert.ToInt32(versionParts[2]);
                            // Packs the parts as major * 1,000,000 + minor * 10,000 + build, so
                            // "3.2.15" gives 3,000,000 + 20,000 + 15 = 3,020,015. The moduli keep
                            // each part inside its field, so a build of 9999 or a minor of 99
                            // wraps to 0. The largest result, 2,145,989,998, stays under
                            // int.MaxValue.
                            result = (((build % MaxBuildVersion) * ShiftIntOffsetBuildVersion) + ((minor % MaxMinorVersion) * ShiftIntOffsetMinorVersion) + ((major % MaxMajorVersion) * ShiftIntOffsetMajorVersion));
                        }
                    }
                    catch (Exception e)
                    {
                        // A non-numeric or out-of-range part lands here and the counter value is
                        // returned, since result is only assigned after all three parts convert.
                        e.Log($"Cannot convert {applicationVersion} to RackVersion");
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Gets the configuration.
        /// </summary>
        /// <returns>rack configuration</returns>
        public Stream GetConfig()
        {
            Stream config = null;

            try
            {
                // post the configuration only if the DAQ is enabled
                if (IsDACEnabled(store))
                {
                    // The list is pruned in place before it is serialised, so the removed
                    // diagnostic channels never reach the stream.
                    var allRecords = store.Retrieve().ToObjects<Record>();
                    CleansRecords(allRecords);

                    config = allRecords.ToStream();
                    if (memoryStore.IsNotNull())
                    {
                        // Move to the end so the memory-store records are appended after the
                        // persistent ones instead of overwriting them, then rewind so the client
                        // reads from the start.
                        config.Position = config.Length;
                        var memRecords = memoryStore.All(new ModuleInformation()).ToStream();
                        memRecords.CopyTo(config);
                        config.Position = 0;
                    }
                }
                else
                {
                    // Denial is thrown rather than returned so the catch below logs it and passes
                    // it through the same fault helpers as any other failure.
                    throw new AddressAccessDeniedException("DAC is not enabled.");
                }
            }
            catch (Exception e)
            {
                e.Log("Client requested configuration");
                e.Fault<AddressAccessDeniedException>().Fault<Exception, InvalidOperationException>();
            }

            return config;
        }

        /// <summary>
        /// When no system record enables CollectDiagnostics, removes virtual and
        /// virtual-diagnostics measurements together with the records they name as ParentId. If any
        /// system record enables diagnostics, the list is left untouched.
        /// </summary>
        private static void CleansRecords(IList<Record> records)
        {
            var hasDiagnosticChannels = records.Any(rec => rec is SystemRecord && (rec as SystemRecord).CollectDiagnostics);
            if (!hasDiagnosticChannels)
            {
                var diagnosticChannels = records.Where(rec => rec is Measurement && ((rec as Measurement).TypeId == MeasurementType.VirtualTypeId || (rec as Measurement).TypeId == MeasurementType.VirtualTypeDiagnosticsId)).Cast<Measurement>().ToList();
                var virtualMeasurementParentIds = diagnosticChannels.Select(meas => meas.ParentId).Distinct();
                var parentChannels = records.Where(parentChannel => virtualMeasurementParentIds.Any(id => id == parentChannel.Id)).ToList();
                var recordsToPurge = parentChannels.Append(diagnosticChannels);
                // Iterates over a copy because removing from a collection while enumerating it
                // invalidates the enumerator. Matching is by Id, so every record sharing an Id
                // with a purged one is removed.
                foreach (var record in new List<Record>(records))
                {
                    foreach (var recordToRemove in recordsToPurge)
                    {
                        if (recordToRemove.Id == record.Id)
                        {
                            records.Remove(record);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets the events.
        /// </summary>
        /// <returns>rack events</returns>
        public Stream GetEvents()
        {
            Stream evts = null;

            try
            {
                // post the events only if the DAQ is enabled
                if (IsDACEnabled(store))
                {
                    evts = eventStore.Retrieve();
                }
                else
                {
                    throw new AddressAccessDeniedException("DAC is not enabled.");
                }
            }
            catch (Exception e)
            {
                e.Log("Client requested events");
                e.Fault<AddressAccessDeniedException>().Fault<Exception, InvalidOperationException>();
            }

            return evts;
        }

        /// <summary>
        /// Gets the snap shot.
        /// </summary>
        /// <returns>rack snap shot</returns>
        public Stream GetSnapshot()
        {
            Stream snapshot = null;

            try
            {
                // Passing the field by ref stores the sequence this session last received, and the
                // next call asks the buffer from there.
                snapshot = GetSnapshotInner(ref lastSnapshotRetrieved);
            }
            catch (Exception e)
            {
                e.Log("Client requested snapshot");
                e.Fault<AddressAccessDeniedException>().Fault<Exception, InvalidOperationException>();
            }

            return snapshot;
        }

        /// <summary>
        /// Gets the snapshot inner.
        /// </summary>
        /// <param name="sequenceRequest">The sequence request.</param>
        /// <returns>snapshot stream</returns>
        private Stream GetSnapshotInner(ref ulong sequenceRequest)
        {
            // Callers get an empty stream rather than null when there is no buffer or no set at or
            // past the requested sequence.
            Stream snapshot = new MemoryStream();

            if (IsDACEnabled(store))
            {
                // GetSnapshotEx already holds this lock when it calls in; Monitor locks may be
                // re-entered by the same thread.
                lock (_lock)
                {
                    if (rackBuffer.IsNotNull())
                    {
                        var currentSequence = rackBuffer.GetCurrentSequenceNumber();

                        // A request more than requestTolerance ahead of the buffer is rejected.
                        // With current 100 and tolerance 10, request 110 is served and 111 throws.
                        if (currentSequence + requestTolerance < sequenceRequest)
                        {
                            throw new SnapshotResetException($"Current sequence available: {currentSequence} Current request out of tolerance: {sequenceRequest}");
                        }

                        LastSnapshotRetrievalTimestamp = DateTime.Now;
                        var snapshotRecordSet = rackBuffer.GetRecords(sequenceRequest);
                        // Only a set at or past the request moves the sequence, so it never goes
                        // backwards here. Otherwise the empty stream and the old sequence are
                        // kept.
                        if (snapshotRecordSet.IsNotNull() && snapshotRecordSet.SequenceId >= sequenceRequest)
                        {
                            sequenceRequest = snapshotRecordSet.SequenceId;
                            snapshot = snapshotRecordSet.SnapshotRecords.ToStream();
                            snapshot.Position = 0;
                        }
                    }
                }
            }
            else
            {
                throw new AddressAccessDeniedException("DAC is not enabled.");
            }

            return snapshot;
        }

        /// <summary>
        /// Gets the snapshot ex.
        /// </summary>
        /// <param name="sequenceId">The sequence identifier.</param>
        /// <returns>
        /// snapshot record
        /// </returns>
        public Snapshot GetSnapshotEx(ulong sequenceId)
        {
            Snapshot snapshotEx = new Snapshot();

            try
            {
                lock (_lock)
                {
                    Stream stream = null;
                    try
                    {
                        // Works on the caller's sequenceId, not lastSnapshotRetrieved, so this
                        // call does not move the sequence used by GetSnapshot.
                        stream = GetSnapshotInner(ref sequenceId);
                    }
                    catch (SnapshotResetException)
                    {
                        // Out-of-tolerance requests are not faulted here: the reply carries
                        // sequence 0 and no stream. Other failures, such as DAC being disabled,
                        // still reach the outer catch.
                        sequenceId = 0;
                    }

                    // On success, sequenceId holds the sequence of the returned set, or the
                    // requested one if no newer set was found.
                    snapshotEx = Snapshot.Encode(stream, sequenceId);
                }
            }
            catch (Exception e)
            {
                e.Log("Client requested snapshot: " + sequenceId);
                e.Fault<AddressAccessDeniedException>().Fault<Exception, InvalidOperationException>();
            }

            return snapshotEx;
        }

        /// <summary>
        /// Registers the client.
        /// </summary>
        public void Register()
        {
            // Add client to list
            clientRackEvents.AddEvent(clientFactory());
        }

        /// <summary>
        /// Registers the events.
        /// </summary>
        /// <param name="clientEvents">The client events.</param>
        public void RegisterEvents(IRackEvents clientEvents)
        {
            // Add client to list
            clientRackEvents.AddEvent(clientEvents);
        }

        /// <summary>
        /// Heart the beat.
        /// </summary>
        public void HeartBeat()
        {
        }

        /// <summary>
        /// Generates a pseudo-random number.
        /// </summary>
        private static Random random = new Random((int)(DateTime.UtcNow.Ticks / 864000000000L));

        /// <summary>
        /// Start the service.
        /// Register event handlers with the store.
        /// </summary>
        public void Start()
        {
            // Start must run only once, because each call attaches the handlers again and clients
            // would get every notification twice. After wiring, rackVersion is seeded in [1,
            // int.MaxValue - 2]. The generator is seeded with the day count (Ticks /
            // 864,000,000,000 ticks per day), so processes started on the same UTC day draw the
            // same values.
            store.Added += new Action<IEnumerable<Record>>(store_Added);
            store.Deleted += new Action<IEnumerable<Record>>(store_Deleted);
            store.Updated += new Action<IEnumerable<Record>>(store_Updated);
            store.NewDatabase += new Action(store_NewDatabase);
            store.Started += new Action(store_Started);

            eventStore.Added += new Action<IEnumerable<Record>>(eventStore_Added);

            // set the random rack version
            rackVersion = random.Next(minimumRackVersion, maximumRackVersion - 1);
        }

        /// <summary>
        /// Determines whether [is dac enabled].
        /// </summary>
        /// <param name="store">The store.</param>
        /// <returns>
        ///   <c>true</c> if [is dac enabled] [the specified store]; otherwise, <c>false</c>.
        /// </returns>
        protected bool IsDACEnabled(IStore store)
        {
            bool dacEnabled = false;

            // The flag comes from the SAM module in UI slot 2, taking the first match. The query
            // always reads this.store and runs again for every request and notification.
            var sam = this.store.All(new Module()).FirstOrDefault(r => r.TypeId == ConfigurationRetrieve.SAM_TYPE_ID && r.SlotNumberUI == 2);
            if (sam.IsNotNull())
            {
                dacEnabled = sam.DAQIPActive;
            }
            else
            {
                // Without that module the method returns false, so every request is denied and
                // every notification is dropped.
                Log.AtError("Online store does not have a valid SAM module");
            }

            return dacEnabled;
        }

        /// <summary>
        /// Stores the new database.
        /// </summary>
        private void store_NewDatabase()
        {
            // Failures in the query or in client callbacks are logged and swallowed here, as in
            // the handlers below, so they never propagate back into the store that raised the
            // event.
            try
            {
                // Make sure thats its enabled and does not fail if the DAQ is diconnected
                if (IsDACEnabled(store))
                {
                    // Counted only while DAC is enabled, so new databases seen while disabled
                    // leave the version unchanged.
                    rackVersion = rackVersion + 1;

                    // test the version value always positive
                    if (rackVersion == maximumRackVersion)
                    {
                        rackVersion = minimumRackVersion;
                    }

                    // Notify all clients new database instruction
                    if (0 < clientRackEvents.Count())
                    {
                        Log.AtDebug("RackService::NewDatabase");

                        // Each client is notified with its own RackId.
                        clientRackEvents.RaiseEvent(cle => cle.NewDatabase(cle.RackId));
                    }
                }
            }
            catch (Exception e)
            {
                e.Log("Rack Service failed to handle new database");
            }
        }

        /// <summary>
        /// Stores the started.
        /// </summary>
        private void store_Started()
        {
            try
            {
                // Make sure thats its enabled and does not fail if the DAQ is diconnected
                if (IsDACEnabled(store))
                {
                    // Notify all clients new database instruction
                    if (0 < clientRackEvents.Count())
                    {
                        Log.AtDebug("RackService::Started");

                        clientRackEvents.RaiseEvent(cle => cle.DatabaseStarted(cle.RackId));
                    }
                }
            }
            catch (Exception e)
            {
                e.Log("Rack Service failed to handle store started");
            }
        }

        /// <summary>
        /// Stores the added.
        /// </summary>
        /// <param name="addedRecords">The added records.</param>
        private void store_Added(IEnumerable<Record> addedRecords)
        {
            try
            {
                // Make sure thats its enabled and does not fail if the DAQ is diconnected
                if (IsDACEnabled(store))
                {
                    // Notify all clients of new records
                    if (0 < clientRackEvents.Count())
                    {
                        Log.AtDebug("RackService::AddedRecords");

                        clientRackEvents.RaiseEvent(cle => cle.AddedRecords(cle.RackId, addedRecords));
                    }
                }
            }
            catch (Exception e)
            {
                e.Log("Rack Service failed to handle added record");
            }
        }

        /// <summary>
        /// Stores the deleted.
        /// </summary>
        /// <param name="deletedRecords">The deleted records.</param>
        private void store_Deleted(IEnumerable<Record> deletedRecords)
        {
            try
            {
                // Make sure thats its enabled and does not fail if the DAQ is diconnected
                if (IsDACEnabled(store))
                {
                    // Notify all clients of new records
                    if (0 < clientRackEvents.Count())
                    {
                        Log.AtDebug("RackService::DeletedRecords");

                        clientRackEvents.RaiseEvent(cle => cle.DeletedRecords(cle.RackId, deletedRecords));
                    }
                }
            }
            catch (Exception e)
            {
                e.Log("Rack Service failed to handle deleted record");
            }
        }

        /// <summary>
        /// Stores the updated.
        /// </summary>
        /// <param name="updatedRecords">The updated records.</param>
        private void store_Updated(IEnumerable<Record> updatedRecords)
        {
            try
            {
                // Make sure thats its enabled and does not fail if the DAQ is diconnected
                if (IsDACEnabled(store))
                {
                    // Notify all clients of new records
                    if (0 < clientRackEvents.Count())
                    {
                        Log.AtDebug("RackService::UpdatedRecords");

                        clientRackEvents.RaiseEvent(cle => cle.UpdatedRecords(cle.RackId, updatedRecords));
                    }
                }
            }
            catch (Exception e)
            {
                e.Log("Rack Service failed to handle updated record");
            }
        }

        /// <summary>
        /// Events the store_ added.
        /// </summary>
        /// <param name="addedRecords">The added records.</param>
        private void eventStore_Added(IEnumerable<Record> addedRecords)
        {
            // Event-store additions are gated by the main store's DAC flag, not by the event
            // store.
            try
            {
                // Make sure thats its enabled and does not fail if the DAQ is diconnected
                if (IsDACEnabled(store))
                {
                    // Notify all clients of new records
                    if (0 < clientRackEvents.Count())
                    {
                        clientRackEvents.RaiseEvent(cle => cle.EventsAdded(cle.RackId, addedRecords));
                    }
                }
            }
            catch (Exception e)
            {
                e.Log("Rack Service failed to handle events added event");
            }
        }
    }

    /// <summary>
    /// Raised when a snapshot request is out of tolerance with the rack buffer.
    /// </summary>
    public class SnapshotResetException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SnapshotResetException"/> class.
        /// </summary>
        public SnapshotResetException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SnapshotResetException"/> class.
        /// </summary>
        /// <param name="reason">The reason.</param>
        public SnapshotResetException(string reason) : base(reason)
        {
        }
    }
}
