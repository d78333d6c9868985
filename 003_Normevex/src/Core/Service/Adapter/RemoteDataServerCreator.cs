/*
 * Starts and stops, per identifier, a group of WCF service hosts that expose remote data access
 * and file transfer. Create lowercases the identifier and, if hostMap has no entry for it, points
 * the static factories on the proxy types at servers built for that identifier. It then opens one
 * data host and one file-transfer host, plus either adapter hosts or pipe hosts depending on
 * whether computerName is empty, and records everything in one RemoteDataServerItems. Destroy
 * removes that entry and closes whichever hosts it holds. Both methods work under the same lock
 * and log failures instead of rethrowing them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ServiceModel;
using BKVibro.Common.Wcf;
using Normevex.Core.Collection;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;

namespace Normevex.Core.Service.Adapter
{
    public class RemoteDataServerCreator : IRemoteDataServerCreator
    {
        /// <summary>
        /// Keyed by the lowercased identifier, so "Rack1" and "RACK1" share one entry; it is read
        /// and changed only inside lock(_lock), which keeps Create and Destroy from racing on the
        /// same identifier.
        /// </summary>
        private readonly IDictionary<string, RemoteDataServerItems> hostMap = new Dictionary<string, RemoteDataServerItems>();
        private readonly object _lock = new object();
        /// <summary>
        /// A null or empty value makes Create open the adapter hosts; any other value makes it open
        /// the pipe hosts instead.
        /// </summary>
        private readonly string computerName;
        /// <summary>
        /// These aggregate services are shared by every identifier: every factory lambda in Create
        /// passes these same instances to the servers it builds.
        /// </summary>
        private readonly IBufferedDataRetrieval aggregateBufferedDataReader;
        private readonly IBufferedDataWriter aggregateBufferedDataWriter;
        private readonly ISetpointRackRecordEvents aggregateRackEvents;
        private readonly ISetpointRackBufferEvents aggregateBufferEvents;
        private readonly IDataTime aggregateDataTime;
        private readonly IBulkFileDataRetrieval aggregateFileCategorization;

        /// <summary>
        /// Only stores its arguments; no host is opened until Create is called.
        /// </summary>
        public RemoteDataServerCreator(
            IBufferedDataRetrieval aggregateDataReader,
            IBufferedDataWriter aggregateDataWriter,
            ISetpointRackRecordEvents aggregateRackEvents,
            ISetpointRackBufferEvents aggregateBufferEvents,
            IDataTime aggregateDataTime,
            IBulkFileDataRetrieval aggregateFileCategorization,
            string computerName
        )
        {
            aggregateBufferedDataReader = aggregateDataReader;
            aggregateBufferedDataWriter = aggregateDataWriter;
            this.aggregateRackEvents = aggregateRackEvents;
            this.aggregateDataTime = aggregateDataTime;
            this.aggregateBufferEvents = aggregateBufferEvents;
            this.aggregateFileCategorization = aggregateFileCategorization;
            this.computerName = computerName;
        }

        /// <summary>
        /// Tears down the hosts for one identifier; an unknown identifier does nothing, and a
        /// second call for the same identifier is harmless because it finds no entry.
        /// </summary>
        public void Destroy(string identifier)
        {
            try
            {
                // Lowercased to match the keys Create stores; a null identifier throws here, and
                // the outer catch logs it.
                var identifierLower = identifier.ToLower();
                lock (_lock)
                {
                    if (hostMap.TryGetValue(identifierLower, out var serviceHost))
                    {
                        // Removed before any host is closed, so the entry is gone even if a Close
                        // below throws, and a later Create for this identifier builds fresh hosts.
                        hostMap.Remove(identifierLower);
                        try
                        {
                            serviceHost.RemoteDataServerProxy = null;
                            serviceHost.RemoteFileTransferServerProxy = null;
                            // Each host is checked because an entry holds either the adapter hosts
                            // or the pipe hosts, never both, so the other pair is null.
                            if (!serviceHost.WCFServiceHost.IsNull())
                            {
                                serviceHost.WCFServiceHost.Close();
                            }
                            if (!serviceHost.WCFServiceHostForAdapter.IsNull())
                            {
                                serviceHost.WCFServiceHostForAdapter.Close();
                            }
                            if (!serviceHost.WCFFileServiceHost.IsNull())
                            {
                                serviceHost.WCFFileServiceHost.Close();
                            }
                            if (!serviceHost.WCFFileServiceHostForAdapter.IsNull())
                            {
                                serviceHost.WCFFileServiceHostForAdapter.Close();
                            }
                            if (!serviceHost.PipeServiceHost.IsNull())
                            {
                                serviceHost.PipeServiceHost.Close();
                            }
                            if (!serviceHost.PipeFileServiceHost.IsNull())
                            {
                                serviceHost.PipeFileServiceHost.Close();
                            }
                        }
                        catch (Exception e)
                        {
                            // A Close failure is logged here; the entry stays removed and the info
                            // line below is still written.
                            e.Log("Failed to close WCF service");
                        }
                        Log.AtInfo("Removing Remote Data Server: " + identifierLower);
                    }
                }
            }
            catch (Exception e)
            {
                e.Log("Failed to destroy service host");
            }
        }

        /// <summary>
        /// Opens the hosts for an identifier only once: a later call with the same identifier in
        /// any casing finds the existing entry and does nothing, so the first call's
        /// remoteConnections and storagePath stay in effect.
        /// </summary>
        public void Create(IRemoteAggregate remoteConnections, string identifier, string storagePath)
        {
            try
            {
                var identifierLower = identifier.ToLower();
                RemoteDataServerItems serviceHost = null;
                lock (_lock)
                {
                    if (!hostMap.TryGetValue(identifierLower, out serviceHost))
                    {
                        // The factory is a static member, so this assignment replaces whatever an
                        // earlier Create left there. The lambda captures this call's
                        // remoteConnections and identifierLower. The callback-channel lambda is
                        // passed unevaluated, so OperationContext.Current is read only when the
                        // server invokes it, giving the channel of the WCF operation in progress
                        // at that moment.
                        RemoteDataServerProxy.RemoteDataServerFactory = () => RemoteDataServer.Instance(
                            remoteConnections,
                            aggregateBufferedDataReader,
                            aggregateBufferedDataWriter,
                            aggregateRackEvents,
                            aggregateBufferEvents,
                            aggregateDataTime,
                            computerName,
                            identifierLower,
                            () => OperationContext.Current.GetCallbackChannel<IRemoteEvents>()
                        );
                        // This instance is stored in the map but is not handed to the ServiceHost,
                        // which is built from the type and creates its own service instances.
                        var remoteDataServerProxy = new RemoteDataServerProxy();
                        var wcfServiceHost = new ServiceHost(typeof(RemoteDataServerProxy));
                        // Endpoints come from the configuration for this service type; if none are
                        // configured, Endpoints[0] throws, the outer catch logs it, and no map
                        // entry is added.
                        Log.AtInfo("Starting remote service: " + wcfServiceHost.Description.Endpoints[0].Address);
                        // Opened before the branch, so this data host runs whatever the value of
                        // computerName.
                        wcfServiceHost.Open();
                        IRemoteDataServer wcfServiceHostForAdapter = null;
                        ServiceHost wcfServiceHostForFrontPanel = null;
                        IRemoteDataServer pipeServerHost = null;
                        ServiceHost pipeServiceHost = null;
                        // Example: computerName null or "" opens the adapter data host, while
                        // "NODE1" opens the pipe data host; exactly one of the two is opened per
                        // entry.
                        if (computerName.IsNullOrEmpty())
                        {
                            // Reassigns the same static factory on RemoteDataServerProxy, now to
                            // InstanceForAdapter, before the host for the adapter proxy type is
                            // built and opened.
                            RemoteDataServerProxy.RemoteDataServerFactory = () => RemoteDataServer.InstanceForAdapter(
                            remoteConnections,
                            aggregateBufferedDataReader,
                            aggregateBufferedDataWriter,
                            aggregateRackEvents,
                            aggregateBufferEvents,
                            aggregateDataTime,
                            computerName,
                            identifierLower,
                            () => OperationContext.Current.GetCallbackChannel<IRemoteEvents>()
                            );
                            var remoteDataServerProxyForAdapter = new RemoteDataServerProxyForAdapter();
                            var wcfServiceHostForAdapter1 = new ServiceHost(typeof(RemoteDataServerProxyForAdapter));
                            Log.AtInfo("Starting remote service: " + wcfServiceHostForAdapter1.Description.Endpoints[0].Address);
                            wcfServiceHostForAdapter1.Open();
                            // Despite their names, wcfServiceHostForAdapter receives the proxy
                            // object and wcfServiceHostForFrontPanel receives the ServiceHost; the
                            // initializer below maps each one to the matching property.
                            wcfServiceHostForAdapter = remoteDataServerProxyForAdapter;
                            wcfServiceHostForFrontPanel = wcfServiceHostForAdapter1;
                        }
                        else
                        {
                            // Sets the factory to the same Instance call made above, now paired
                            // with the pipe data host.
                            RemoteDataServerProxy.RemoteDataServerFactory = () => RemoteDataServer.Instance(
                                remoteConnections,
                                aggregateBufferedDataReader,
                                aggregateBufferedDataWriter,
                                aggregateRackEvents,
                                aggregateBufferEvents,
                                aggregateDataTime,
                                computerName,
                                identifierLower,
                                () => OperationContext.Current.GetCallbackChannel<IRemoteEvents>()
                            );
                            LocalDataServerProxy localDataServerProxy = new LocalDataServerProxy();
                            ServiceHost localServiceHost = new ServiceHost(typeof(LocalDataServerProxy));
                            Log.AtInfo("Starting pipe service: " + localServiceHost.Description.Endpoints[0].Address);
                            // The pipe host's endpoint also comes from configuration for
                            // LocalDataServerProxy; its Endpoints[0] lookup above fails the same
                            // way if none is configured.
                            localServiceHost.Open();
                            pipeServerHost = localDataServerProxy;
                            pipeServiceHost = localServiceHost;
                        }
                        //////////////////////////// File Transfer Service
                        RemoteFileTransferServerProxy.RemoteFileTransferServerFactory = () => RemoteFileTransferServer.Instance(
                            identifierLower,
                            aggregateFileCategorization,
                            storagePath,
                            () => OperationContext.Current.GetCallbackChannel<IRemoteEvents>()
                        );
                        // The file-transfer hosts follow the same pattern as the data hosts: one
                        // host that is always opened, then an adapter or a pipe host chosen by the
                        // same computerName test.
                        var remoteFileTransferServerProxy = new RemoteFileTransferServerProxy();
                        var wcfFileXferServiceHost = new ServiceHost(typeof(RemoteFileTransferServerProxy));
                        Log.AtInfo("Starting remote service: " + wcfFileXferServiceHost.Description.Endpoints[0].Address);
                        wcfFileXferServiceHost.Open();
                        IRemoteFileTransfer wcfFileXferServiceHostForAdapter = null;
                        ServiceHost wcfFileXferServiceHostForFrontPanel = null;
                        IRemoteFileTransfer pipeFileXferServerHost = null;
                        ServiceHost pipeFileXferServiceHost = null;
                        if (computerName.IsNullOrEmpty())
                        {
                            // The adapter file-transfer server is built without storagePath,
                            // unlike the Instance calls above and below, which both receive it.
                            RemoteFileTransferServerProxy.RemoteFileTransferServerFactory = () => RemoteFileTransferServer.InstanceForAdapter(
                            identifierLower,
                            aggregateFileCategorization,
                            () => OperationContext.Current.GetCallbackChannel<IRemoteEvents>()
                            );
                            var remoteFileXferServerProxyForAdapter = new RemoteFileTransferServerProxyForAdapter();
                            var wcfFileXferServiceHostForAdapter1 = new ServiceHost(typeof(RemoteFileTransferServerProxyForAdapter));
                            Log.AtInfo("Starting remote service: " + wcfFileXferServiceHostForAdapter1.Description.Endpoints[0].Address);
                            wcfFileXferServiceHostForAdapter1.Open();
                            wcfFileXferServiceHostForAdapter = remoteFileXferServerProxyForAdapter;
                            wcfFileXferServiceHostForFrontPanel = wcfFileXferServiceHostForAdapter1;
                        }
                        else
                        {
                            RemoteFileTransferServerProxy.RemoteFileTransferServerFactory = () => RemoteFileTransferServer.Instance(
                                identifierLower,
                                aggregateFileCategorization,
                                storagePath,
                                () => OperationContext.Current.GetCallbackChannel<IRemoteEvents>()
                            );
                            LocalFileTransferServerProxy localDataServerProxy = new LocalFileTransferServerProxy();
                            ServiceHost localServiceHost = new ServiceHost(typeof(LocalFileTransferServerProxy));
                            Log.AtInfo("Starting pipe service: " + localServiceHost.Description.Endpoints[0].Address);
                            // After this line, every host this call needs has been opened in
                            // order: data, adapter or pipe data, file transfer, then adapter or
                            // pipe file transfer.
                            localServiceHost.Open();
                            pipeFileXferServerHost = localDataServerProxy;
                            pipeFileXferServiceHost = localServiceHost;
                        }
                        // Assigned only after every chosen host has opened, so an exception
                        // earlier leaves no entry for this identifier. The host and proxy pair not
                        // chosen by each branch stays null here.
                        hostMap[identifierLower] = serviceHost = new RemoteDataServerItems
                        {
                            WCFServiceHost = wcfServiceHost,
                            RemoteDataServerProxy = remoteDataServerProxy,
                            WCFServiceHostForAdapter = wcfServiceHostForFrontPanel,
                            RemoteDataServerProxyForAdapter = wcfServiceHostForAdapter,
                            WCFFileServiceHost = wcfFileXferServiceHost,
                            RemoteFileTransferServerProxy = remoteFileTransferServerProxy,
                            WCFFileServiceHostForAdapter = wcfFileXferServiceHostForFrontPanel,
                            RemoteFileTransferServerProxyForAdapter = wcfFileXferServiceHostForAdapter,
                            PipeFileServiceHost = pipeFileXferServiceHost,
                            LocalFileTransferServerProxy = pipeFileXferServerHost,
                            PipeServiceHost = pipeServiceHost,
                            LocalDataServerProxy = pipeServerHost
                        };
                    }
                }
            }
            catch (Exception e)
            {
                // Failures are logged and swallowed, so the caller gets no exception when hosts
                // fail to start.
                e.Log("Failed to create remote data server");
            }
        }
    }

    /// <summary>
    /// Holds everything opened for one identifier: three data hosts and three file-transfer hosts,
    /// each paired with a proxy object. Create fills either the ForAdapter pair or the Pipe and
    /// Local pair of each kind, and Destroy closes only the hosts that are not null.
    /// </summary>
    internal class RemoteDataServerItems
    {
        public ServiceHost WCFServiceHost { get; set; }
        public ServiceHost WCFServiceHostForAdapter { get; set; }
        public ServiceHost PipeServiceHost { get; set; }
        public ServiceHost WCFFileServiceHost { get; set; }
        public ServiceHost WCFFileServiceHostForAdapter { get; set; }
        public ServiceHost PipeFileServiceHost { get; set; }
        public IRemoteDataServer RemoteDataServerProxy { get; set; }
        public IRemoteDataServer RemoteDataServerProxyForAdapter { get; set; }
        public IRemoteDataServer LocalDataServerProxy { get; set; }
        public IRemoteFileTransfer RemoteFileTransferServerProxy { get; set; }
        public IRemoteFileTransfer RemoteFileTransferServerProxyForAdapter { get; set; }
        public IRemoteFileTransfer LocalFileTransferServerProxy { get; set; }

    }
}
