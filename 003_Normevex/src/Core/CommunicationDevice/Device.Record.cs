using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using ProtoBuf;
using SubSonic.SqlGeneration.Schema;

namespace Normevex.Core.CommunicationDevice
{
    /// <summary>
    /// A device record: one connection (rack, simulator, viewer...) as it stands in the device
    /// store, and the client side access to it. Requests go through the device service by the
    /// device id; the service is set directly or taken from the Wrapper factory.
    /// </summary>
    [DataContract]
    [ProtoContract]
    public class Device : Record, IDevice, IDisposable
    {
        private string name = string.Empty;
        private CommunicationStatus status;
        private ConnectionType connectionType;
        private int slotNumber;
        private bool isActive;
        private bool isReadOnly;
        private bool ignoreConfigSequenceChanges;
        private IDeviceService service;
        private uint? configurationSequenceNumber;
        private int transactionCounter;

        /// <summary>
        /// Set by the host when it runs as (or beside) a rack front panel.
        /// </summary>
        public static bool FrontPanel { get; set; }

        public static bool PCFrontPanel { get; set; }

        /// <summary>
        /// Set on the front panel when the system record asks for the enlarged mouse cursor.
        /// </summary>
        public static bool ExternalMouse { get; set; }

        /// <summary>
        /// True while the device selector is connected to a device.
        /// </summary>
        public static bool IsLiveConnection()
        {
            return DeviceSelector.Selector != null && DeviceSelector.Selector.IsConnected;
        }

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<Device>(this);
        }

        #region Stored values

        [DataMember]
        [ProtoMember(1)]
        public string Name
        {
            get { return name; }
            set { Set(ref name, value, nameof(Name)); }
        }

        [DataMember]
        [ProtoMember(2)]
        public CommunicationStatus Status
        {
            get { return status; }
            set { Set(ref status, value, nameof(Status)); }
        }

        [DataMember]
        [ProtoMember(3)]
        public ConnectionType ConnectionType
        {
            get { return connectionType; }
            set { Set(ref connectionType, value, nameof(ConnectionType)); }
        }

        [DataMember]
        [ProtoMember(4)]
        public int SlotNumber
        {
            get { return slotNumber; }
            set { Set(ref slotNumber, value, nameof(SlotNumber)); }
        }

        [DataMember]
        [ProtoMember(5)]
        public bool IsActive
        {
            get { return isActive; }
            set { Set(ref isActive, value, nameof(IsActive)); }
        }

        [DataMember]
        [ProtoMember(6)]
        public bool IsReadOnly
        {
            get { return isReadOnly; }
            set { Set(ref isReadOnly, value, nameof(IsReadOnly)); }
        }

        [DataMember]
        [ProtoMember(7)]
        public bool IgnoreConfigSequenceChanges
        {
            get { return ignoreConfigSequenceChanges; }
            set { Set(ref ignoreConfigSequenceChanges, value, nameof(IgnoreConfigSequenceChanges)); }
        }

        #endregion

        #region Attached services

        /// <summary>
        /// The device service; when none was set, the one handed out by Wrapper.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public IDeviceService Service
        {
            get { return service ?? Wrapper?.Get(); }
            set { service = value; }
        }

        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public IFactory<IDeviceService> Wrapper { get; set; }

        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public ISecurityManager SecurityManager { get; set; }

        /// <summary>
        /// Progress reports of the service, passed to the messages SetStream starts.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public IProgressEvents Events { get; set; }

        #endregion

        #region Requests

        public void Retrieve()
        {
            Service.Retrieve(Id, Stores.Online);
        }

        public List<Record> Get(Resource resource)
        {
            return ToRecords(Service.GetStream(Id, resource));
        }

        public List<Record> Get(Resource resource, List<Record> record)
        {
            return ToRecords(Service.GetStreamArgs(Id, resource, record));
        }

        public List<Record> Get(Resource resource, int slot, List<Record> records)
        {
            return ToRecords(Service.GetStreamArgs(Id, resource, records, slot));
        }

        public List<Record> Get(Resource resource, int slot, List<Record> records, bool canIncrement)
        {
            return ToRecords(Service.GetStreamArguments(Id, resource, records, canIncrement, slot));
        }

        public Stream GetWaveformStream(Resource resource, int slot, List<Record> records)
        {
            return Service.GetStreamArgs(Id, resource, records, slot);
        }

        public Stream GetStream(Resource resource)
        {
            return Service.GetStream(Id, resource);
        }

        public Stream GetStream(Resource resource, List<Record> record)
        {
            return Service.GetStreamArgs(Id, resource, record);
        }

        public Stream GetStream(Resource resource, int slot)
        {
            return Service.GetSlotStream(Id, resource, slot);
        }

        public void SetStream(Resource resource, Stream stream)
        {
            SetStream(resource, stream, 0).Wait();
        }

        /// <summary>
        /// Starts the write and returns at once; the message reports progress, can be cancelled
        /// and waited for.
        /// </summary>
        public ServiceMessage SetStream(Resource resource, Stream stream, int slot)
        {
            stream.Position = 0;
            return new ServiceMessage(Service, Events, new Set
            {
                DeviceId = Id,
                MessageId = Guid.NewGuid(),
                Resource = resource,
                Slot = slot,
                Body = stream
            });
        }

        public void Set(Resource resource)
        {
            Service.Set(Id, resource);
        }

        private static List<Record> ToRecords(Stream stream)
        {
            var records = new List<Record>();
            if (stream.IsNotNull() && stream.Length > 0)
            {
                stream.Position = 0;
                records.AddRange(stream.ToObjects<Record>());
            }
            return records;
        }

        #endregion

        #region Transactions

        /// <summary>
        /// Opens a transaction on this device and on the service; disposing the result ends both.
        /// While a transaction is open, configuration sequence changes are not reported.
        /// </summary>
        public IDisposable TransactionStart()
        {
            IncrementTransactionCounter();
            var deviceService = Service;
            deviceService?.BeginTransaction();
            return new Transaction(() =>
            {
                try
                {
                    deviceService?.EndTransaction();
                }
                finally
                {
                    DecrementTransactionCounter();
                }
            });
        }

        /// <summary>
        /// Keeps the configuration sequence the device reports. A change seen outside any
        /// transaction, when the request may open one, is passed to the service as a config change.
        /// </summary>
        public void ProcessHeader(PacketHeader header, bool canIncrement)
        {
            if (header.IsNull() || configurationSequenceNumber == header.ConfigurationSequenceNumber)
            {
                return;
            }

            var changed = configurationSequenceNumber.HasValue;
            configurationSequenceNumber = header.ConfigurationSequenceNumber;

            if (changed && canIncrement && !IgnoreConfigSequenceChanges && transactionCounter == 0 && Service.IsNotNull())
            {
                Log.AtInfo("Configuration sequence changed on " + Name + " to " + header.ConfigurationSequenceNumber);
                Service.ConfigChange(this);
            }
        }

        public void IncrementTransactionCounter()
        {
            System.Threading.Interlocked.Increment(ref transactionCounter);
        }

        public void DecrementTransactionCounter()
        {
            if (System.Threading.Interlocked.Decrement(ref transactionCounter) < 0)
            {
                ResetTransactionCounter();
            }
        }

        public void ResetTransactionCounter()
        {
            System.Threading.Interlocked.Exchange(ref transactionCounter, 0);
        }

        #endregion

        public void Dispose()
        {
            service = null;
            Wrapper = null;
            Events = null;
        }

        private sealed class Transaction : IDisposable
        {
            private Action end;

            public Transaction(Action end)
            {
                this.end = end;
            }

            public void Dispose()
            {
                System.Threading.Interlocked.Exchange(ref end, null)?.Invoke();
            }
        }
    }
}
