/*
 * Defines the WCF contracts for remote data access. IRemoteDataServer and IRemoteFileTransfer are
 * service contracts that both name IRemoteEvents as their duplex callback and extend IService,
 * which adds Register and HeartBeat operations. Data travels as RemoteDataRequest and
 * RemoteDataResponse, and files use request and response types of their own. Every operation on
 * the two server contracts and on the callback interfaces declares InvalidOperationException as a
 * fault. Creator interfaces set up and tear down server instances by string, and a connector
 * interface joins the file transfer contract with disconnect events.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Normevex.Core.CommunicationDevice;
using Normevex.Core.Domain;
using Normevex.Core.DataTranslator;
using Normevex.Core.Model;
using Normevex.Core.Wcf;

namespace Normevex.Core.Interfaces
{
    /// <summary>
    /// CallbackContract names IRemoteEvents, so a client on a duplex channel to this server can
    /// receive HasData and HasNewEvents calls.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IRemoteEvents))]
    [KnownAssembly("Normevex.Core.Interfaces.IRemoteDataServer")]
    public interface IRemoteDataServer : IService
    {
        /// <summary>
        /// FaultContract lets the service return failures as FaultException of
        /// InvalidOperationException, which clients can catch by type; the same declaration repeats
        /// on each remote operation below.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(InvalidOperationException))]
        string GetConnectionServer();
        [OperationContract]
        [FaultContract(typeof(InvalidOperationException))]
        string GetConnectionName();
        [OperationContract]
        [FaultContract(typeof(InvalidOperationException))]
        IList<string> GetConnectionSources();

        /// <summary>
        /// Configuration is read as a raw Stream but written back through UpdateConfiguration as a
        /// RemoteDataResponse.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(InvalidOperationException))]
        System.IO.Stream GetConfig();

        [OperationContract]
        [FaultContract(typeof(InvalidOperationException))]
        void UpdateConfiguration(RemoteDataResponse configResponse);

        /// <summary>
        /// Availability is asked per RemoteRackId, while the plot, recorded value, event, reference
        /// data and waveform reads below all take a RemoteDataRequest and return a
        /// RemoteDataResponse.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(InvalidOperationException))]
        RemoteDataResponse GetDataAvailability(RemoteRackId rackId);

        [OperationContract]
        [FaultContract(typeof(InvalidOperationException))]
        RemoteDataResponse PlotValues(RemoteDataRequest dataRequest);

        [OperationContract]
        [FaultContract(typeof(InvalidOperationException))]
        RemoteDataResponse RecordedValues(RemoteDataRequest dataRequest);

        [OperationContract]
        [FaultContract(typeof(InvalidOperationException))]
        RemoteDataResponse GetEvents(RemoteDataRequest dataRequest);

        [OperationContract]
        [FaultContract(typeof(InvalidOperationException))]
        RemoteDataResponse GetReferenceData(RemoteDataRequest dataRequest);

        [OperationContract]
        [FaultContract(typeof(InvalidOperationException))]
        RemoteDataResponse GetWaveforms(RemoteDataRequest dataRequest);

        [OperationContract]
        [FaultContract(typeof(InvalidOperationException))]
        RemoteDataResponse GetValue(RemoteDataRequest dataRequest);

        [OperationContract]
        [FaultContract(typeof(InvalidOperationException))]
        RemoteDataResponse GetWaveform(RemoteDataRequest dataRequest);
        /// <summary>
        /// WriteData takes the same RemoteDataResponse type that the reads return, and ClearData
        /// takes a CrashFileTypes value under a parameter named dataResponse.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(InvalidOperationException))]
        void WriteData(RemoteDataResponse dataResponse);
        [OperationContract]
        [FaultContract(typeof(InvalidOperationException))]
        void ClearData(CrashFileTypes dataResponse);

        /// <summary>
        /// Remote files are listed through their own RemoteDatabaseResponse type.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(InvalidOperationException))]
        RemoteDatabaseResponse GetRemoteFiles();

        /// <summary>
        /// Subscribe and unsubscribe take the same RemoteHasData type that the HasData callback
        /// delivers.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(InvalidOperationException))]
        void SubscribeForWaveforms(RemoteHasData subscriberInfo);

        [OperationContract]
        [FaultContract(typeof(InvalidOperationException))]
        void UnsubscribeForWaveforms(RemoteHasData subscriberInfo);

        /// <summary>
        /// A request is named for cancellation by a Guid parameter called
        /// dataRequestSequenceNumber.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(InvalidOperationException))]
        void CancelRequest(Guid dataRequestSequenceNumber);
    }

    /// <summary>
    /// Joins a base connector typed on IRemoteFileTransfer with disconnect events, and exposes an
    /// IBulkFileDataRetrieval proxy.
    /// </summary>
    public interface IRemoteFileTransferConnector:IBaseRemoteConnector<IRemoteFileTransfer>, IRemoteConnectionEvents
    {
        IBulkFileDataRetrieval FileTransferProxy { get; }
    }

    /// <summary>
    /// Shares IRemoteEvents as its callback contract with IRemoteDataServer.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IRemoteEvents))]
    [KnownAssembly("Normevex.Core.Interfaces.IRemoteFileTransfer")]
    public interface IRemoteFileTransfer : IService
    {
        /// <summary>
        /// Files and file names each come as a next-item call paired with a count call; file calls
        /// take RemoteFileRequest, name calls take RemoteFileNamesRequest, and both counts return
        /// RemoteFileCountResponse.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(InvalidOperationException))]
        RemoteFileResponse GetNextFile(RemoteFileRequest fileRequest);

        [OperationContract]
        [FaultContract(typeof(InvalidOperationException))]
        RemoteFileCountResponse GetFileCount(RemoteFileRequest fileRequest);

        [OperationContract]
        [FaultContract(typeof(InvalidOperationException))]
        RemoteFileNamesResponse GetNextFileNames(RemoteFileNamesRequest fileNamesRequest);

        [OperationContract]
        [FaultContract(typeof(InvalidOperationException))]
        RemoteFileCountResponse GetFileNameCount(RemoteFileNamesRequest fileNamesRequest);

        /// <summary>
        /// GetFile takes the same RemoteFileRequest as GetNextFile and returns the same
        /// RemoteFileResponse type.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(InvalidOperationException))]
        RemoteFileResponse GetFile(RemoteFileRequest fileRequest);
    }

    /// <summary>
    /// Marked ServiceContract without a callback; its Register and HeartBeat operations are
    /// inherited by IRemoteDataServer and IRemoteFileTransfer.
    /// </summary>
    [ServiceContract]
    public interface IService
    {
        [OperationContract]
        void Register();
        [OperationContract]
        void HeartBeat();
    }
    /// <summary>
    /// Create receives an IRemoteAggregate together with an identifier and a storage path, while
    /// Destroy takes only a string named appender.
    /// </summary>
    public interface IRemoteDataServerCreator
    {
        void Create(IRemoteAggregate remoteConnections, string identifier, string storagePath);
        void Destroy(string appender);
    }

    /// <summary>
    /// Creates and destroys protocol services by string identifier alone.
    /// </summary>
    public interface IRemoteProtocolServiceCreator
    {
        void Create(string identifier);
        void Destroy(string identifier);
    }

    /// <summary>
    /// Each callback operation here has a .NET event with the same payload type; only the methods
    /// carry OperationContract and so belong to the WCF contract.
    /// </summary>
    public interface IRemoteEvents : IClientEvents
    {
        event Action<RemoteHasData> HasDataEvent;
        event Action<RemoteDataResponse> HasNewEventsEvent;

        [OperationContract]
        [FaultContract(typeof(InvalidOperationException))]
        void HasData(RemoteHasData hasData);

        [OperationContract]
        [FaultContract(typeof(InvalidOperationException))]
        void HasNewEvents(RemoteDataResponse hasNewEvents);
    }

    /// <summary>
    /// Declares HasProtocolResponse as a callable operation carrying a RemoteProtocolEventResponse,
    /// paired with an event of the same payload type.
    /// </summary>
    public interface IRemoteProtocolEvents : IClientEvents
    {
        event Action<RemoteProtocolEventResponse> HasProtocolResponseEvent;

        [OperationContract]
        [FaultContract(typeof(InvalidOperationException))]
        void HasProtocolResponse(RemoteProtocolEventResponse remoteResponse);
    }
}
