/*
 * WCF service classes that forward every operation unchanged to a target object produced by a
 * static factory delegate. Each proxy is created per session, so its constructor calls the factory
 * once and keeps that target for the session. With ConcurrencyMode.Multiple, calls within a
 * session may reach the target concurrently. The factory delegates must be assigned before the
 * first session opens, since the constructors invoke them directly and cast the result to the
 * service interface. The ForAdapter subclass adds nothing but its own type and reuses the base's
 * target and factory.
 */
using System;
using System.ServiceModel;
using Normevex.Core.Interfaces;

namespace Normevex.Core.Service.Adapter
{
    /// <summary>
    /// IncludeExceptionDetailInFaults returns the target's exception details to callers in faults,
    /// and MaxItemsInObjectGraph lifts the serializer's object-count limit.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession,
     ConcurrencyMode = ConcurrencyMode.Multiple,
     IncludeExceptionDetailInFaults = true,
     MaxItemsInObjectGraph = int.MaxValue)]
    public class RemoteProtocolServiceProxy : CommunicationDevice.IRemoteProtocol, IService
    {
        /// <summary>
        /// Set once per session and never replaced.
        /// </summary>
        private readonly CommunicationDevice.IRemoteProtocol _target;

        /// <summary>
        /// Static and shared by all sessions: assigning it affects only sessions created
        /// afterwards, because existing proxies keep the target they already obtained.
        /// </summary>
        public static Func<object> RemoteProtocolServiceFactory;

        public RemoteProtocolServiceProxy()
        {
            // A null factory throws NullReferenceException here and the session's instance is not
            // created; a result that does not implement the interface throws InvalidCastException.
            _target = (CommunicationDevice.IRemoteProtocol)RemoteProtocolServiceFactory();
        }


        public void Register()
        {
            _target.Register();
        }

        public void HeartBeat()
        {
            _target.HeartBeat();
        }

        public bool IsActive()
        {
            return _target.IsActive();
        }

        public void BeginTransaction()
        {
            _target.BeginTransaction();
        }

        public void EndTransaction()
        {
            _target.EndTransaction();
        }

        public CommunicationDevice.RemoteProtocolResponse Set(CommunicationDevice.RemoteProtocolSetRequest protocolRequest)
        {
            return _target.Set(protocolRequest);
        }

        public CommunicationDevice.RemoteProtocolResponse Get(CommunicationDevice.RemoteProtocolGetRequest getRequest)
        {
            return _target.Get(getRequest);
        }

        public void Cancel(CommunicationDevice.RemoteProtocolCancelRequest cancelRequest)
        {
            _target.Cancel(cancelRequest);
        }
    }


    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession,
     ConcurrencyMode = ConcurrencyMode.Multiple,
     IncludeExceptionDetailInFaults = true,
     MaxItemsInObjectGraph = int.MaxValue)]
    public class RemoteDataServerProxy : IRemoteDataServer, IService
    {
        private readonly IRemoteDataServer _target;

        /// <summary>
        /// A separate static factory from the protocol proxy's; the subclasses of this type add no
        /// constructor logic, so they draw their targets from it too.
        /// </summary>
        public static Func<object> RemoteDataServerFactory;

        public RemoteDataServerProxy()
        {
            _target = (IRemoteDataServer)RemoteDataServerFactory();
        }

        public void Register()
        {
            _target.Register();
        }

        public void HeartBeat()
        {
            _target.HeartBeat();
        }

        public string GetConnectionServer()
        {
            return _target.GetConnectionServer();
        }

        public string GetConnectionName()
        {
            return _target.GetConnectionName();
        }

        public System.Collections.Generic.IList<string> GetConnectionSources()
        {
            return _target.GetConnectionSources();
        }

        /// <summary>
        /// The target's stream is passed back as returned, with no buffering or copying in the
        /// proxy.
        /// </summary>
        public System.IO.Stream GetConfig()
        {
            return _target.GetConfig();
        }

        public void UpdateConfiguration(RemoteDataResponse configResponse)
        {
            _target.UpdateConfiguration(configResponse);
        }

        public RemoteDataResponse GetDataAvailability(RemoteRackId rackId)
        {
            return _target.GetDataAvailability(rackId);
        }

        public RemoteDataResponse PlotValues(RemoteDataRequest dataRequest)
        {
            return _target.PlotValues(dataRequest);
        }

        public RemoteDataResponse RecordedValues(RemoteDataRequest dataRequest)
        {
            return _target.RecordedValues(dataRequest);
        }

        public RemoteDataResponse GetEvents(RemoteDataRequest dataRequest)
        {
            return _target.GetEvents(dataRequest);
        }

        public RemoteDataResponse GetReferenceData(RemoteDataRequest dataRequest)
        {
            return _target.GetReferenceData(dataRequest);
        }

        public RemoteDataResponse GetWaveforms(RemoteDataRequest dataRequest)
        {
            return _target.GetWaveforms(dataRequest);
        }

        public RemoteDataResponse GetValue(RemoteDataRequest dataRequest)
        {
            return _target.GetValue(dataRequest);
        }

        public RemoteDataResponse GetWaveform(RemoteDataRequest dataRequest)
        {
            return _target.GetWaveform(dataRequest);
        }

        public void WriteData(RemoteDataResponse dataResponse)
        {
            _target.WriteData(dataResponse);
        }

        public void ClearData(DataTranslator.CrashFileTypes fileType)
        {
            _target.ClearData(fileType);
        }

        public RemoteDatabaseResponse GetRemoteFiles()
        {
            return _target.GetRemoteFiles();
        }

        public void SubscribeForWaveforms(RemoteHasData subscriberInfo)
        {
            _target.SubscribeForWaveforms(subscriberInfo);
        }

        public void UnsubscribeForWaveforms(RemoteHasData subscriberInfo)
        {
            _target.UnsubscribeForWaveforms(subscriberInfo);
        }

        /// <summary>
        /// Cancellation goes by the request's sequence number; the proxy keeps no request state of
        /// its own.
        /// </summary>
        public void CancelRequest(Guid dataRequestSequenceNumber)
        {
            _target.CancelRequest(dataRequestSequenceNumber);
        }
    }


    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession,
     ConcurrencyMode = ConcurrencyMode.Multiple,
     IncludeExceptionDetailInFaults = true,
     MaxItemsInObjectGraph = int.MaxValue)]
    public class RemoteFileTransferServerProxy : IRemoteFileTransfer, IService
    {
        private readonly IRemoteFileTransfer _target;

        /// <summary>
        /// Shared by this type and its ForAdapter subclass, whose constructor runs this base
        /// constructor.
        /// </summary>
        public static Func<object> RemoteFileTransferServerFactory;

        public RemoteFileTransferServerProxy()
        {
            // The same cast rule applies: a factory result that is not an IRemoteFileTransfer
            // fails here with InvalidCastException.
            _target = (IRemoteFileTransfer)RemoteFileTransferServerFactory();
        }

        public void Register()
        {
            _target.Register();
        }

        public void HeartBeat()
        {
            _target.HeartBeat();
        }

        public RemoteFileCountResponse GetFileCount(RemoteFileRequest fileRequest)
        {
            return _target.GetFileCount(fileRequest);
        }

        public RemoteFileResponse GetNextFile(RemoteFileRequest fileRequest)
        {
            return _target.GetNextFile(fileRequest);
        }

        public RemoteFileCountResponse GetFileNameCount(RemoteFileNamesRequest fileNamesRequest)
        {
            return _target.GetFileNameCount(fileNamesRequest);
        }

        public RemoteFileNamesResponse GetNextFileNames(RemoteFileNamesRequest fileNamesRequest)
        {
            return _target.GetNextFileNames(fileNamesRequest);
        }

        public RemoteFileResponse GetFile(RemoteFileRequest fileRequest)
        {
            return _target.GetFile(fileRequest);
        }
    }


    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession,
     ConcurrencyMode = ConcurrencyMode.Multiple,
     IncludeExceptionDetailInFaults = true,
     MaxItemsInObjectGraph = int.MaxValue)]
    public class RemoteFileTransferServerProxyForAdapter : RemoteFileTransferServerProxy
    {
        /// <summary>
        /// The empty body still runs the base constructor, so this type also takes its target from
        /// RemoteFileTransferServerFactory.
        /// </summary>
        public RemoteFileTransferServerProxyForAdapter()
        {
        }
    }
}
