/*
 * Declares a device's communication states and connection kinds, and the IDevice contract used to
 * read and write device resources. Callers fetch record lists or streams for a Resource,
 * optionally narrowed by a slot or by request records, and send data back with Set and SetStream.
 * Packet headers and transaction counter changes are reported through ProcessHeader and the
 * increment, decrement and reset methods.
 */
using System;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Wcf;
using System.IO;
using System.Collections.Generic;
using Normevex.Core.Extensions;

namespace Normevex.Core.CommunicationDevice
{
    /// <summary>
    /// Members take implicit values 0 to 5 in declaration order, so NotConnected is the default
    /// value. Add new states at the end so existing members keep their numbers.
    /// </summary>
    public enum CommunicationStatus
    {
        NotConnected,
        Connected,
        Updating,
        CommunicationFault,
        FoundDevice,
        DiagnosticMode,
    }

    /// <summary>
    /// These members are also numbered by position, from Ethernet at 0 to Test at 4.
    /// </summary>
    public enum ConnectionType
    {
        Ethernet,
        Rack,
        Viewer,
        Simulator,
        Test
    }

    public interface IDevice
    {
        bool IsReadOnly { get; set; }
        bool IgnoreConfigSequenceChanges { get; set; }
        string Name { get; set; }

        void Retrieve();

        List<Record> Get( Resource resource );
        List<Record> Get( Resource resource, List<Record> record );
        List<Record> Get( Resource resource, int slot, List<Record> records );
        List<Record> Get( Resource resource, int slot, List<Record> records, bool canIncrement);
        Stream GetWaveformStream( Resource resource, int slot, List<Record> records );
        Stream GetStream( Resource resource );
        Stream GetStream( Resource resource, List<Record> record );
        Stream GetStream( Resource resource, int slot );
        void SetStream( Resource resource, Stream stream );
        ServiceMessage SetStream(Resource resource, Stream stream, int slot);
        void Set( Resource resource );
        /// <summary>
        /// Returns an IDisposable, so a caller can scope a transaction with a using block.
        /// </summary>
        IDisposable TransactionStart();

        IDeviceService Service { get; set; }

        void ProcessHeader( PacketHeader header, bool canIncrement );
        void IncrementTransactionCounter();
        void DecrementTransactionCounter();
        void ResetTransactionCounter();

        int SlotNumber { get; set; }
        CommunicationStatus Status { get; set; }
        Normevex.Core.Interfaces.ISecurityManager SecurityManager { get; set; }
        ConnectionType ConnectionType { get; set; }

        Guid Id { get; set; }
    }
}
