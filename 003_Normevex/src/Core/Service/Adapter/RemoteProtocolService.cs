using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Security;
using Normevex.Core.CommunicationDevice;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Wcf;

namespace Normevex.Core.Service.Adapter
{
    /// <summary>
    /// The host side of the remote protocol: a remote client's Get and Set requests for the rack
    /// are answered from this computer's stores (the online configuration, the module information
    /// of the in-memory store) and its data service. Progress reports of the progress events are
    /// passed to every registered client, which picks its own message ids.
    /// </summary>
    public sealed class RemoteProtocolService : IRemoteProtocol
    {
        #region fields

        private readonly ClientEventsCollection<IRemoteProtocolEvents> clientEvents = new ClientEventsCollection<IRemoteProtocolEvents>();
        private readonly Func<IRemoteProtocolEvents> clientFactory;
        private readonly IDataService dataService;
        private readonly IStore memoryStore;
        private readonly IStore onlineStore;
        private readonly SecurityManager securityManager;

        private static readonly object _lock = new object();
        #endregion

        #region static interface

        private static readonly IList<RemoteProtocolService> InstanceList = new List<RemoteProtocolService>();

        /// <summary>
        /// Returns one service per identifier, created on first use; every session of the
        /// identifier shares it and registers its own callback.
        /// </summary>
        public static RemoteProtocolService Instance(string identifier, Func<IRemoteProtocolEvents> clientFactory, IDataService dataService, IProgressEvents progressEvents, IStore memoryStore, IStore onlineStore, IUserAccount userAccount, SecurityManager securityManager)
        {
            lock (_lock)
            {
                var result = InstanceList.FirstOrDefault(rps => rps.InstanceId == identifier);

                if (result != null) return result;

                result = new RemoteProtocolService(identifier, clientFactory, dataService, progressEvents, memoryStore, onlineStore, securityManager);
                InstanceList.Add(result);
                return result;
            }
        }

        public string InstanceId { get; set; }

        #endregion

        #region constructors

        private RemoteProtocolService(string identifier, Func<IRemoteProtocolEvents> clientFactory, IDataService dataService, IProgressEvents progressEvents, IStore memoryStore, IStore onlineStore, SecurityManager securityManager)
        {
            InstanceId = identifier;
            this.clientFactory = clientFactory;
            this.dataService = dataService;
            this.memoryStore = memoryStore;
            this.onlineStore = onlineStore;
            this.securityManager = securityManager;
            if (progressEvents.IsNotNull())
            {
                progressEvents.Progress += SendProgress;
            }
        }

        #endregion

        #region IService

        public void Register()
        {
            clientEvents.AddEvent(clientFactory());
        }

        public void HeartBeat()
        {
        }

        #endregion

        #region IRemoteProtocol

        /// <summary>
        /// The rack is served while its online store is open.
        /// </summary>
        public bool IsActive()
        {
            return onlineStore.IsOpen;
        }

        /// <summary>
        /// Requests are applied to the stores as they come, so a transaction has nothing to queue.
        /// </summary>
        public void BeginTransaction()
        {
            Log.AtInfo("Starting remote protocol transaction: " + InstanceId);
        }

        public void EndTransaction()
        {
            Log.AtInfo("Ending remote protocol transaction: " + InstanceId);
        }

        /// <summary>
        /// A configuration sent to the whole rack (slot 0) replaces the online one; one sent to a
        /// slot adds and updates that module's records. Other resources are taken and dropped. A
        /// password protected resource is refused unless this computer is authorized for
        /// configuration.
        /// </summary>
        public RemoteProtocolResponse Set(RemoteProtocolSetRequest protocolRequest)
        {
            if (securityManager.PasswordRequired(protocolRequest.Resource) && !securityManager.UserIsAuthorizedForConfig())
            {
                throw new FaultException<SecurityAccessDeniedException>(new SecurityAccessDeniedException(protocolRequest.Resource.ToString()), "Not authorized to change " + protocolRequest.Resource);
            }

            if (protocolRequest.Resource == Resource.MainConfig || protocolRequest.Resource == Resource.SafeConfigSend)
            {
                var stream = new MemoryStream();
                protocolRequest.Stream.CopyTo(stream);
                onlineStore.StoreSentConfiguration(stream, protocolRequest.Slot);
            }

            SendProgress(protocolRequest.MessageId, 100f);
            return Response(new MemoryStream());
        }

        public RemoteProtocolResponse Get(RemoteProtocolGetRequest getRequest)
        {
            switch (getRequest.Resource)
            {
                case Resource.MainConfig:
                    return Response(onlineStore.Retrieve());
                case Resource.ManufacturingInformation:
                    return Response(memoryStore.All(new ModuleInformation()).Where(m => getRequest.Slot == 0 || m.Number == getRequest.Slot).ToStream());
                case Resource.CurrentData:
                    return Response(dataService.Snapshot().ToStream());
                default:
                    return Response(new MemoryStream());
            }
        }

        /// <summary>
        /// A request is finished before its call returns, so none is left in flight to cancel.
        /// </summary>
        public void Cancel(RemoteProtocolCancelRequest cancelRequest)
        {
            Log.AtInfo("Remote protocol cancel, nothing in flight: " + cancelRequest.MessageId);
        }

        #endregion

        #region private methods

        /// <summary>
        /// The response carries the sequence number of the online system record, so the client
        /// notices a configuration changed by someone else.
        /// </summary>
        private RemoteProtocolResponse Response(Stream stream)
        {
            var system = onlineStore.All(new SystemRecord()).FirstOrDefault();
            stream.Position = 0;
            return new RemoteProtocolResponse
            {
                Stream = stream,
                ConfigSequenceNumber = system.IsNotNull() ? (uint)system.SequenceNumber : 0
            };
        }

        private void SendProgress(Guid messageId, float progress)
        {
            clientEvents.RaiseEvent(c => c.HasProtocolResponse(new RemoteProtocolEventResponse { MessageId = messageId, Progress = progress }));
        }

        #endregion
    }
}
