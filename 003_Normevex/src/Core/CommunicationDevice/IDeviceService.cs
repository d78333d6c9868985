/*
 * A WCF service contract, with IDeviceServiceEvents as its callback, through which clients act on
 * a device identified by a Guid. Clients can disconnect or cancel messages, send and retrieve
 * stores, set resources and read resource streams. The Get operations differ by whether they take
 * a slot, request records and a canIncrement flag. Every Set and Get operation declares the same
 * four fault contracts, so callers can catch invalid-operation, misaligned-data, device-busy and
 * sequence-mismatch faults. BeginTransaction and EndTransaction take no device id, and a simulator
 * can be activated from a file and deactivated again.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Wcf;
using System.IO;

namespace Normevex.Core.CommunicationDevice
{
    [ServiceContract( CallbackContract = typeof( IDeviceServiceEvents ) )]
    [KnownAssembly("Normevex.Core.CommunicationDevice.IDeviceService")]
    public interface IDeviceService : IService
    {
        /// <summary>
        /// hardDisconnect defaults to false when a caller compiled against this interface leaves it
        /// out.
        /// </summary>
        [OperationContract]
        void ForceDisconnect(Guid deviceId, bool hardDisconnect = false);

        [OperationContract]
        void Cancel(Guid deviceId, Guid messageId);

        [OperationContract]
        void Send(Guid deviceId, Normevex.Core.Interfaces.Stores store);

        [OperationContract]
        void Retrieve(Guid deviceId, Normevex.Core.Interfaces.Stores store);

        [OperationContract]
        [FaultContract( typeof( InvalidOperationException ) )]
        [FaultContract( typeof( DataMisalignedException ) )]
        [FaultContract( typeof( DeviceBusyException ) )]
        [FaultContract( typeof( SequenceMismatchException ) )]
        void Set(Guid deviceId, Resource resource);

        /// <summary>
        /// Unlike the other operations, SetStream takes a single Set argument instead of a device
        /// id and a resource.
        /// </summary>
        [OperationContract]
        [FaultContract( typeof( InvalidOperationException ) )]
        [FaultContract( typeof( DataMisalignedException ) )]
        [FaultContract( typeof( DeviceBusyException ) )]
        [FaultContract( typeof( SequenceMismatchException ) )]
        void SetStream( Set set );

        [OperationContract]
        [FaultContract( typeof( InvalidOperationException ) )]
        [FaultContract( typeof( DataMisalignedException ) )]
        [FaultContract( typeof( DeviceBusyException ) )]
        [FaultContract( typeof( SequenceMismatchException ) )]
        Stream GetStream(Guid deviceId, Resource resource);

        [OperationContract]
        [FaultContract( typeof( InvalidOperationException ) )]
        [FaultContract( typeof( DataMisalignedException ) )]
        [FaultContract( typeof( DeviceBusyException ) )]
        [FaultContract( typeof( SequenceMismatchException ) )]
        Stream GetSlotStream(Guid deviceId, Resource resource, int slot);

        /// <summary>
        /// GetStreamArgs and GetStreamArguments differ only by the canIncrement flag, and both
        /// default slot to 0.
        /// </summary>
        [OperationContract]
        [FaultContract( typeof( InvalidOperationException ) )]
        [FaultContract( typeof( DataMisalignedException ) )]
        [FaultContract( typeof( DeviceBusyException ) )]
        [FaultContract( typeof( SequenceMismatchException ) )]
        Stream GetStreamArgs(Guid deviceId, Resource resource, List<Record> record, int slot = 0);

        [OperationContract]
        [FaultContract( typeof( InvalidOperationException ) )]
        [FaultContract( typeof( DataMisalignedException ) )]
        [FaultContract( typeof( DeviceBusyException ) )]
        [FaultContract( typeof( SequenceMismatchException ) )]
        Stream GetStreamArguments(Guid deviceId, Resource resource, List<Record> record, bool canIncrement, int slot = 0);

        /// <summary>
        /// Takes the concrete Device type, while GetActiveDevice returns the IDevice interface.
        /// </summary>
        [OperationContract]
        void SetActiveDevice( Device deviceRecord );

        [OperationContract]
        bool ConfigChange(Device device);

        [OperationContract]
        IDevice GetActiveDevice();

        [OperationContract]
        void BeginTransaction();

        [OperationContract]
        void EndTransaction();

        /// <summary>
        /// Returns a bool result for the named file; DeactivateSimulator takes no argument.
        /// </summary>
        [OperationContract]
        bool ActivateSimulator(string filename);
        [OperationContract]
        void DeactivateSimulator();
    }
}
