/*
 * Opens and closes one WCF service host per identifier for the remote protocol service, and holds
 * each host in a map keyed by the lower-cased identifier. Create and Destroy take the same lock
 * around the map, so all their calls run one at a time on this instance, and identifiers that
 * differ only in case share one host. Both methods catch and log every exception rather than
 * passing it to the caller.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Normevex.Core.CommunicationDevice;
using Normevex.Core.Interfaces;
using Normevex.Core.Extensions;

namespace Normevex.Core.Service.Adapter
{
    public class RemoteProtocolServiceCreator : IRemoteProtocolServiceCreator
    {
        protected IDataService dataService;
        protected IProgressEvents progressEvents;
        protected IStore memoryStore;
        protected IStore onlineStore;
        protected IUserAccount userAccount;
        protected SecurityManager securityManager;

        /// <summary>
        /// The stored services are captured by the factory lambda built in Create and passed to
        /// RemoteProtocolService.Instance for every identifier.
        /// </summary>
        public RemoteProtocolServiceCreator( IDataService dataServ, IProgressEvents progressEv, IStore memStore, IStore onStore, IUserAccount accountSetting, SecurityManager secManager ) {
            dataService = dataServ;
            progressEvents = progressEv;
            memoryStore = memStore;
            onlineStore = onStore;
            userAccount = accountSetting;
            securityManager = secManager;
        }
        private IDictionary<string, RemoteProtocolServiceItems> hostMap = new Dictionary<string, RemoteProtocolServiceItems>();
        /// <summary>
        /// Guards hostMap and the swap of the static factory in Create.
        /// </summary>
        private object _lock = new object();   // synchronization lock object

        public void Destroy( string identifier ) {
            try {
                var lowerIdentifier = identifier.ToLower();
                RemoteProtocolServiceItems item = null;
                lock( _lock ) {
                    if( hostMap.TryGetValue( lowerIdentifier, out item ) ) {
                        // The entry is removed before the host is closed, so even if Close throws,
                        // the identifier is free for a later Create.
                        hostMap.Remove( lowerIdentifier );
                        // free resources
                        try {
                            item.RemoteProtocolServiceProxy = null;
                            if( item.WCFServiceHost.IsNotNull() ) {
                                item.WCFServiceHost.Close();
                                item.WCFServiceHost = null;
                            }
                        } catch( Exception exc ) {
                            exc.Log( "Failed to close WCF service" );
                        }
                        Log.AtInfo( "Removing Remote Protocol Service: " + lowerIdentifier );
                    }
                }
            } catch(Exception exc) {
                exc.Log( "Failed to destroy service host for remote protocol service" );
            }
        }

        public void Create( string identifier ) {
            var openHostFactory = RemoteProtocolServiceProxy.RemoteProtocolServiceFactory;
            try {
                var lowerIdentifier = identifier.ToLower();
                RemoteProtocolServiceItems serviceItems = null;
                lock( _lock ) {
                    // An identifier that already has a host is left as is, and Create does nothing
                    // for it.
                    if( !hostMap.TryGetValue( lowerIdentifier, out serviceItems ) ) {
                        // The factory is static, so it must be set before the host opens. It
                        // captures this call's identifier; if the host does not open, the catch
                        // below puts back the factory of the host already open.
                        RemoteProtocolServiceProxy.RemoteProtocolServiceFactory = () => {
                            return RemoteProtocolService.Instance( lowerIdentifier, () => OperationContext.Current.GetCallbackChannel<IRemoteProtocolEvents>(), dataService, progressEvents, memoryStore, onlineStore, userAccount, securityManager );
                        };

                        var item = new RemoteProtocolServiceProxy();
                        var wcfServiceHost = new ServiceHost( typeof( RemoteProtocolServiceProxy ) );
                        // Endpoints[0] throws if the configuration gives the service no endpoint;
                        // that case, like a failing Open, lands in the catch before anything is
                        // added to hostMap.
                        Log.AtInfo( "Starting remote protocol service: " + wcfServiceHost.Description.Endpoints[0].Address );
                        wcfServiceHost.Open();
                        // The map entry is added only after Open succeeds, so a failed start
                        // leaves no entry for Destroy to find.
                        hostMap[lowerIdentifier] = new RemoteProtocolServiceItems() { WCFServiceHost = wcfServiceHost, RemoteProtocolServiceProxy = item };
                    }
                }
            } catch( Exception exc ) {
                RemoteProtocolServiceProxy.RemoteProtocolServiceFactory = openHostFactory;
                exc.Log( "Failed to create remote protocol service" );
            }
        }
    }
    // wrapper to maintain the WCF object and the WCFServiceHost
    public class RemoteProtocolServiceItems
    {
        /// <summary>
        /// Set by Create after the host opens; Destroy closes it and sets it to null.
        /// </summary>
        public ServiceHost WCFServiceHost { get; set; }
        public IRemoteProtocol RemoteProtocolServiceProxy { get; set; }
    }     
}
