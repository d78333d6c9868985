/*
 * Bridges a rack service to remote setpoint clients over WCF. Snapshot, version, events, config
 * and heartbeat calls pass straight through to the wrapped RackService. Record and configuration
 * changes raised on the rack events object are serialized and handed to the client callback
 * collection. Clients join that collection through Register, which builds a callback with the
 * supplied factory, or through RegisterEvents, which takes one already made. Nothing reaches
 * clients until Start has subscribed the handlers, and each handler skips its work when no client
 * is registered and logs a failure rather than throwing it.
 */
namespace Normevex.Core.Collection
{
    using System;
    using System.IO;
    using System.ServiceModel;
    using Extensions;

    /// <summary>
    /// This Service object will be the support for the remote setpoint client. So only methods that need to be exposed to wcf should be added to this class
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true, MaxItemsInObjectGraph = int.MaxValue)]
    public class SetpointRackService : ISetpointRack
    {
        /// <summary>
        /// Wrapped rack service that answers the snapshot, version, events, config and heartbeat
        /// calls, and that is given the rack events object in Start.
        /// </summary>
        protected RackService myRackService;
        /// <summary>
        /// Source of the change notifications; Start subscribes the handlers of this class to its
        /// events.
        /// </summary>
        protected IRackEvents myRackEvents;
        protected Interfaces.IDataTime dataTime;
        /// <summary>
        /// Invoked once per Register call to create the callback target that is added to the
        /// collection.
        /// </summary>
        protected Func<ISetpointRackEvents> clientFactory;

        /// <summary>
        /// Callback targets registered on this service instance; every change handler checks its
        /// count and raises through it.
        /// </summary>
        protected Wcf.ClientEventsCollection<ISetpointRackEvents> clientRackEvents = new Wcf.ClientEventsCollection<ISetpointRackEvents>();

        public SetpointRackService(RackService baseRackService, IRackEvents baseRackEvents, Func<ISetpointRackEvents> clientFactory, Interfaces.IDataTime dataTime)
        {
            this.myRackService = baseRackService;
            this.myRackEvents = baseRackEvents;
            this.clientFactory = clientFactory;
            this.dataTime = dataTime;
        }

        /// <summary>
        /// Only the SequenceId part of the requested id is passed on to the rack service.
        /// </summary>
        public Snapshot GetSnapshot(SnapshotId snapshotId)
        {
            return myRackService.GetSnapshotEx(snapshotId.SequenceId);
        }

        public int RackVersion
        {
            get
            {
                return myRackService.RackVersion;
            }
        }

        public Stream GetEvents()
        {
            return myRackService.GetEvents();
        }

        public Stream GetConfig()
        {
            return myRackService.GetConfig();
        }

        /// <summary>
        /// Unlike RegisterEvents, the caller supplies nothing here: the callback is built by the
        /// factory given to the constructor.
        /// </summary>
        public void Register()
        {
            clientRackEvents.AddEvent(clientFactory.Invoke());
        }

        public void RegisterEvents(ISetpointRackEvents clientEvents)
        {
            clientRackEvents.AddEvent(clientEvents);
        }

        public void HeartBeat()
        {
            myRackService.HeartBeat();
        }

        /// <summary>
        /// Call this once. Each call registers the events object again and adds the handlers again,
        /// so a second call would deliver each change twice. If either the service or the events
        /// object is null, no handlers are attached and clients never receive changes.
        /// </summary>
        public virtual void Start()
        {
            if (myRackService.IsNotNull() && myRackEvents.IsNotNull())
            {
                myRackService.RegisterEvents(myRackEvents);
                myRackEvents.AddedRecordsEvent += OnAddedRecords;
                // Both DatabaseStartedEvent and NewDatabaseEvent map to OnNewConfiguration, so
                // clients get the same notice for either.
                myRackEvents.DatabaseStartedEvent += OnNewConfiguration;
                myRackEvents.DeletedRecordsEvent += OnDeletedRecords;
                myRackEvents.EventsAddedEvent += OnEventsAdded;
                myRackEvents.NewDatabaseEvent += OnNewConfiguration;
                myRackEvents.UpdatedRecordsEvent += OnUpdatedRecords;
            }
        }

        /// <summary>
        /// The id argument is not used. The records are serialized inside the lambda, so each time
        /// the lambda runs it builds its own stream.
        /// </summary>
        private void OnEventsAdded(Guid id, System.Collections.Generic.IEnumerable<Model.Record> events)
        {
            try
            {
                // The count check avoids logging and serialization when no client has registered.
                if (0 < clientRackEvents.Count())
                {
                    Log.AtDebug("SetpointRackService::OnEventsAdded");
                    clientRackEvents.RaiseEvent(cle => cle.EventsAdded(events.ToStream()));
                }
            }
            catch (Exception e)
            {
                // The failure is logged and swallowed, so the code that raised the rack event does
                // not see it.
                e.Log("SetpointRackService failed to handle added events");
            }
        }

        private void OnUpdatedRecords(Guid id, System.Collections.Generic.IEnumerable<Model.Record> updatedRecords)
        {
            try
            {
                if (0 < clientRackEvents.Count())
                {
                    Log.AtDebug("SetpointRackService::OnUpdatedRecords");
                    clientRackEvents.RaiseEvent(cle => cle.UpdatedRecords(updatedRecords.ToStream()));
                }
            }
            catch (Exception e)
            {
                e.Log("SetpointRackService failed to handle updated record");
            }
        }

        private void OnDeletedRecords(Guid id, System.Collections.Generic.IEnumerable<Model.Record> deletedRecords)
        {
            try
            {
                if (0 < clientRackEvents.Count())
                {
                    Log.AtDebug("SetpointRackService::OnDeletedRecords");
                    clientRackEvents.RaiseEvent(cle => cle.DeletedRecords(deletedRecords.ToStream()));
                }
            }
            catch (Exception e)
            {
                e.Log("SetpointRackService failed to handle deleted record");
            }
        }

        /// <summary>
        /// Carries no record data, unlike the other handlers. It is protected virtual so that a
        /// subclass can replace it.
        /// </summary>
        protected virtual void OnNewConfiguration(Guid id)
        {
            try
            {
                if (0 < clientRackEvents.Count())
                {
                    Log.AtDebug("SetpointRackService::OnNewConfiguration");
                    clientRackEvents.RaiseEvent(cle => cle.NewConfiguration());
                }
            }
            catch (Exception e)
            {
                e.Log("SetpointRackService failed to handle new configuration");
            }
        }

        /// <summary>
        /// Same pattern as the other record handlers, using AddedRecords on the client.
        /// </summary>
        private void OnAddedRecords(Guid id, System.Collections.Generic.IEnumerable<Model.Record> addedRecords)
        {
            try
            {
                if (0 < clientRackEvents.Count())
                {
                    Log.AtDebug("SetpointRackService::OnAddedRecords");
                    clientRackEvents.RaiseEvent(cle => cle.AddedRecords(addedRecords.ToStream()));
                }
            }
            catch (Exception e)
            {
                e.Log("SetpointRackService failed to handle added record");
            }
        }
    }
}
