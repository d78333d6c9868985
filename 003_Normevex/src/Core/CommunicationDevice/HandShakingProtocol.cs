/*
 * Implements a request/response packet protocol over an IDeviceAccessor. Each packet is a
 * protobuf-serialized PacketHeader, preceded by a 12-byte pre-header (key, header CRC, header
 * length) and optionally followed by a body. ProcessMessage splits large bodies into chunks, and
 * ProcessResponse keeps asking for more while the device reports ContinueResponse. ProcessPacket
 * writes each packet and hands off to ReadResponse, which polls the accessor until header, body
 * and padding arrive or a deadline passes. State shared across calls: packetSequenceNumber, which
 * every response must echo, and timeoutCounter, which counts consecutive failures and triggers a
 * flush and reset once it passes maximum_timeouts.
 */
using Autofac;
using Normevex.Core.Domain;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Model;
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.ServiceModel;
using System.Threading;

namespace Normevex.Core.CommunicationDevice
{
    public class HandShakingProtocol : IProtocol
    {
        public const uint PreHeaderKey = 0xDEADBEEF;
        public const int DefaultTimeout = 6000;
        public const int LongTimeout = 10000;
        /// <summary>
        /// Three 4-byte words written by AddPreHeader: the key at offset 0, the header CRC at
        /// CRCPosition (4) and the header length at HeaderLengthPosition (8).
        /// </summary>
        public const int PreHeaderLength = 12;
        public const int CRCPosition = 4;
        public const int HeaderLengthPosition = 8;
        /// <summary>
        /// Largest body, in bytes, that ProcessMessage sends in one packet before it switches to
        /// chunking.
        /// </summary>
        public const int DefaultPacketSize = 10000;
        public const int MaximumTimeouts = 3;
        public const int MaximumRetries = 1;
        private IDeviceAccessor access;
        private int maxPacketSize;
        /// <summary>
        /// Incremented once per ProcessMessage call, so every chunk of one message carries the same
        /// value; ThrowOutMismatch compares each response against it.
        /// </summary>
        private int packetSequenceNumber;

        /// <summary>
        /// Counts consecutive failed packets, excluding DeviceBusyException; any successful
        /// response resets it to 0.
        /// </summary>
        private volatile int timeoutCounter = 0;
        private int long_timeout = LongTimeout;
        private int short_timeout = DefaultTimeout;
        private int maximum_timeouts;
        private int maximum_retries;

        /// <summary>
        /// Starts as a fresh Guid so that no real message matches until Cancel is called.
        /// </summary>
        private Guid cancelMessageId = Guid.NewGuid();
        public Device Device { get; set; }
        public IDeviceAccessor Accessor { get; set; }

        public HandShakingProtocol(IDeviceAccessor access, Device device, int maxPacketSize = DefaultPacketSize, int maxTimeout = MaximumTimeouts,
            int maxRetries = MaximumRetries, bool use_random_seed = false, int long_timeout = LongTimeout, int short_timeout = DefaultTimeout)
        {
            this.Accessor = access;
            this.access = access;
            this.Device = device;
            this.maxPacketSize = maxPacketSize;
            this.maximum_timeouts = maxTimeout;
            this.maximum_retries = maxRetries;
            this.long_timeout = long_timeout;
            this.short_timeout = short_timeout;

            // Without a random seed the first message is sent with sequence number 1.
            if (use_random_seed) packetSequenceNumber = new Random().Next(int.MaxValue);
        }

        /// <summary>
        /// Only affects multi-chunk transfers in ProcessMessage, which check the id before each
        /// chunk; the chunk already being sent still completes.
        /// </summary>
        public void Cancel(Guid messageId)
        {
            cancelMessageId = messageId;
        }

        public void BeginTransaction()
        {
        }



        public void EndTransaction()
        {
        }

        public void Set(Stream stream, Set message, Action<float> progress = null)
        {
            // Rewound because the length comes from stream.Length and chunking reads by absolute
            // position from 0.
            stream.Position = 0;
            ProcessMessage(Command.Set, message.Resource,
                (uint)message.Slot, (uint)stream.Length, stream, true, progress, message.MessageId);
        }

        public void Set(Resource resource)
        {
            // No body, so ProcessMessage takes the single-packet path.
            ProcessMessage(Command.Set, resource, 0, 0, null, true);
        }

        /// <summary>
        /// A null stream, or a body that fits in one packet, goes as packet 0 of 0. Larger bodies
        /// are cut into numbered chunks. Example: length 25000 with maxPacketSize 10000 gives
        /// totalPackets 3, chunks of 10000, 10000 and 5000 numbered 1 to 3, and progress 1/3, 2/3,
        /// then 1. Only the last chunk's response stream is returned.
        /// </summary>
        private Stream ProcessMessage(Command command, Resource resource, uint slot,
            uint length, Stream stream, bool canIncrement, Action<float> progress = null, Guid messageId = default(Guid))
        {
            Stream rstream = null;
            this.packetSequenceNumber++;

            if (stream.IsNull() || (length <= maxPacketSize))
            {
                rstream = ProcessResponse(command, resource, slot, length,
                    stream, 0, 0, packetSequenceNumber, canIncrement);
            }
            else
            {
                // Float division before Ceiling, so a partial final chunk still counts as a
                // packet.
                var totalPackets = (int)Math.Ceiling((float)length / maxPacketSize);
                int offset = 0;
                int packet = 1;

                while ((offset < length) && (messageId != cancelMessageId))
                {
                    int sizeOfTransfer = (int)((maxPacketSize < (length - offset)) ?
                       maxPacketSize : (length - offset));

                    byte[] buffer = new byte[sizeOfTransfer];
                    stream.Position = offset;
                    stream.Read(buffer, 0, sizeOfTransfer);
                    offset += sizeOfTransfer;
                    rstream = ProcessResponse(command, resource, slot,
                        (uint)sizeOfTransfer, new MemoryStream(buffer),
                            packet, totalPackets, packetSequenceNumber,
                            canIncrement);
                    progress.IsNotNull().If(() => progress((float)packet / totalPackets));
                    packet++;
                    // Pauses 20 ms between chunks before the next write.
                    Thread.Sleep(20);
                }
            }

            return rstream;
        }

        /// <summary>
        /// The first pass sends the request body. Each later pass sends an empty packet whose
        /// PacketNumber is one past what the device reported, asking for the next part; the
        /// response bodies are appended in order. Example: reply 1 of 3 with ContinueResponse leads
        /// to a request for packet 2; reply 3 of 3 ends the loop because 3 &lt; 3 is false.
        /// </summary>
        private Stream ProcessResponse(Command command, Resource resource, uint slot,
            uint length, Stream body_stream, int currentPacket, int totalPackets, int sequenceNumber,
            bool canIncrement)
        {
            var return_stream = new MemoryStream();
            Tuple<PacketHeader, Stream> packet_header = null;
            uint? ConfigurationSequence = null;

            do
            {
                CoreExtensions.OnErrorRetryExceptWhen<IOException>(maximum_retries, 20,
                    () =>
                    {
                        // Rewound before every attempt because the CRC calculation and write in
                        // ProcessPacket move its position.
                        if (body_stream != null) body_stream.Position = 0;
                        packet_header = ProcessPacket(command, resource, slot,
                            length, body_stream, currentPacket, totalPackets,
                            sequenceNumber, canIncrement);
                    });


                // Captures the first part's ConfigurationSequenceNumber; every later part is
                // compared against it.
                ConfigurationSequence = ConfigurationSequence ?? packet_header.Item1.ConfigurationSequenceNumber;

                // If a later part reports a different value, the parts already collected are
                // dropped and an empty stream is returned.
                if (ConfigurationSequence.Value != packet_header.Item1.ConfigurationSequenceNumber)
                {
                    return new MemoryStream
                    {
                        Position = 0,
                    };
                }

                packet_header.Item2.CopyTo(return_stream);
                // Follow-up requests carry no body.
                length = 0;
                body_stream = null;
                currentPacket = (int)packet_header.Item1.PacketNumber + 1;
                totalPackets = (int)packet_header.Item1.TotalPackets;
            }
            while ((packet_header.Item1.Status == PacketStatus.ContinueResponse) &&
                 (packet_header.Item1.PacketNumber < packet_header.Item1.TotalPackets));

            return_stream.Position = 0;
            return return_stream;
        }

		/// <summary>
		/// The body CRC is computed only when length &gt; 0 and is 0 otherwise. Format is 1 for
		/// FirmwareImage and 0 for anything else, and the source slot is this Device's slot. The
		/// header is written, then the body, then the response is awaited until a deadline chosen
		/// by GetTimeout.
		/// </summary>
		private Tuple<PacketHeader, Stream> ProcessPacket(Command command, Resource resource, uint slot,
			uint length, Stream body_stream, int currentPacket, int totalPackets, int sequenceNumber,
			bool canIncrement, PacketStatus status = PacketStatus.Default)
		{
			try
			{
				var crc =
					length > 0 ? CRC32.Calculate(body_stream) : 0;

				Log.AtDebug(
					$"Process Packet Header:  BodyLength: {length} Command: {command} Resource: {resource} SourceSlot: {(uint)Device.SlotNumber} TargetSlot: {slot} BodyCRC: {crc} Format: {(Representation)(resource == Resource.FirmwareImage ? 1 : 0)} PacketNumber: {(uint)currentPacket} TotalPackets: {(uint)totalPackets} SequenceNumber: {(uint)sequenceNumber}");

				var stream = WriteHeader(new PacketHeader
				{
					BodyLength = length,
					Command = command,
					Resource = resource,
					SourceSlot = (uint)Device.SlotNumber,
					TargetSlot = slot,
					BodyCRC = crc,
					Format = (Representation)(resource == Resource.FirmwareImage ? 1 : 0),
					PacketNumber = (uint)currentPacket,
					TotalPackets = (uint)totalPackets,
					SequenceNumber = (uint)sequenceNumber,
					Status = status
				});


				if (totalPackets > 0)
				{
					Log.AtDebug($"Sending {currentPacket} : {totalPackets}, seq: {sequenceNumber}");
				}

				stream.Position = 0;
				access.Write(stream, (int)stream.Length);

				if (length > 0)
				{
					body_stream.Position = 0;
					access.Write(body_stream, (int)body_stream.Length);
				}

				var finish_time = DateTime.Now.AddMilliseconds(GetTimeout(command, resource));
				var response = ReadResponse(finish_time, resource, command, slot, currentPacket, canIncrement);
				timeoutCounter = 0;

				return response;
			}
			catch (Exception e)
			{
				// Busy replies are rethrown without counting toward the limit. Any other failure
				// increments timeoutCounter; with the default limit of 3, the fourth consecutive
				// failure flushes the device and wraps the error in an IOException.
				if (e is DeviceBusyException == false)
				{
					timeoutCounter++;
					if (timeoutCounter > maximum_timeouts)
					{
						Flush();
						throw new IOException("Device has become unresponsive (" + packetSequenceNumber + ")", e);
					}
					else
					{
						throw;
					}
				}
				else
				{
					throw;
				}
			}
		}


        public Stream Get(Resource resource)
        {
            return ProcessMessage(Command.Get, resource, 0, 0, null, true);
        }

        public Stream Get(Resource resource, List<Record> set, int slot = 0)
        {
            return Get(resource, set, slot, true);
        }

        /// <summary>
        /// The record list is serialized first, and its byte length decides whether the request is
        /// chunked.
        /// </summary>
        public Stream Get(Resource resource, List<Record> set, int slot, bool canIncrement)
        {
            var stream = set.ToStream();
            return ProcessMessage(Command.Get, resource, (uint)slot, (uint)stream.Length, stream, canIncrement);
        }

        /// <summary>
        /// Reads the header and lets ProcessHeader reject error statuses. It then keeps reading
        /// into the same stream until it holds pre-header plus header plus body, strips the header
        /// bytes, checks the CRC, drains any padding and finally verifies the sequence number. All
        /// of these reads share the one finish deadline.
        /// </summary>
        private Tuple<PacketHeader, Stream> ReadResponse(DateTime finish, Resource resource,
            Command command, uint slot, int packet, bool canIncrement)
        {
            int existing_padding = 0;
            Stream result = null;

            PacketHeader header = null;
            Log.It(LogAt.Debug, 
                $"Read Response Time, {resource.Name()}, {command.Name()}, slot: {slot}, packet: {packet}", 
                () => {

                    var header_stream = ReadHeader(finish);
                    header = ParseHeader(header_stream);

                    Log.AtDebug(
                        $"Response Packet Header:  BodyLength: {header.BodyLength} Command: {header.Command} Resource: {header.Resource} SourceSlot: {header.SourceSlot} TargetSlot: {header.TargetSlot} BodyCRC: {header.BodyCRC} Format: {header.Format} PacketNumber: {header.PacketNumber} TotalPackets: {header.TotalPackets} SequenceNumber: {header.SequenceNumber} COMExpressCommand: {header.COMExpressCommand} CommandId: {header.CommandId} ConfigurationSequenceNumber: {header.ConfigurationSequenceNumber} FormatId: {header.FormatId} HeaderLength: {header.HeaderLength} PaddingLength: {header.PaddingLength} ResourceId: {header.ResourceId} Status: {header.Status} StatusId: {header.StatusId} Can Increment: {canIncrement}");

                    ProcessHeader(header, canIncrement);

                    if (header.BodyLength > 0)
                    {
                        // An oversized length is only logged; the read still waits for that many
                        // bytes.
                        if (header.BodyLength > 50000)
                        {
                            Log.AtDebug($"Header had invalid body length: {header.BodyLength}");
                        }

                        result = StripHeader(
                            ProcessInputData(
                                header_stream, finish, s => s.Length >=
                                PreHeaderLength + header.HeaderLength + header.BodyLength, (int)header.BodyLength),
                                    PreHeaderLength + header.HeaderLength);

                        // Bytes that arrived past BodyLength are padding already received, so the
                        // padding read below only waits for the rest.
                        existing_padding = StripPadding(ref result, header);

                        result.Position = 0;

                        // A body with CRC 0 is logged and not verified; a non-zero CRC must equal
                        // CRC32 of the body with padding removed, or an Exception is thrown.
                        if (header.BodyCRC == 0 && header.BodyLength > 0)
                        {
                            Log.AtError("Message with body contained no CRC");
                        }

                        (header.BodyCRC != 0 && header.BodyCRC != CRC32.Calculate(result))
                            .Throws<Exception>("Response Body CRC Failed");

                        result.Position = 0;
                    }
                    else
                    {
                        result = new MemoryStream();
                    }

                    // Padding is read into a discarded stream so it is consumed before the next
                    // response. Example: PaddingLength 28 with 20 bytes already received waits for
                    // 8 more.
                    if (header.PaddingLength > 0)
                    {
                        if (header.PaddingLength > 1000)
                        {
                            Log.AtDebug($"Got an invalid padding length {header.PaddingLength}");
                        }

                        var padding_result = new MemoryStream();
                        ProcessInputData(
                            padding_result, finish, s => existing_padding + s.Length >= header.PaddingLength,
                                (int)header.PaddingLength);
                    }

                    // The sequence number is checked only after header, body and padding have all
                    // been consumed.
                    ThrowOutMismatch(header);
                });

            return Tuple.Create(header, result);
        }

        /// <summary>
        /// Truncates result to BodyLength and returns the number of extra bytes cut off. Example:
        /// 120 bytes with BodyLength 100 returns 20. The parameter is ref because a new stream
        /// replaces the caller's.
        /// </summary>
        private int StripPadding(ref Stream result, PacketHeader header)
        {
            if (result.Length > header.BodyLength)
            {
                result.Position = 0;
                var length = result.Length;
                
                byte[] buffer = new byte[header.BodyLength];
                result.Read(buffer, 0, (int)header.BodyLength);
                result = new MemoryStream(buffer);

                return (int)(length - header.BodyLength);
            }

            return 0;
        }

        /// <summary>
        /// Parses the stream as Data records only to log how many there are; parse errors are
        /// logged, not thrown.
        /// </summary>
        private void ReadRecordSet(Stream stream)
        {
            if (stream.Length > 0)
            {
                try
                {
                    var records = stream.ToObjects<Data>();
                    Log.AtDebug($"Parsed records of count: {records.Count}");

                    stream.Position = 0;
                }
                catch (Exception e)
                {
                    e.Log("Protocol Integration Testing failed to parse response");
                }
            }
        }

        /// <summary>
        /// Copies everything from offset to the end into a new stream. Example: a 12-byte
        /// pre-header and a 30-byte header give offset 42.
        /// </summary>
        private Stream StripHeader(Stream stream, int offset)
        {
            var length = (int)(stream.Length - offset);
            byte[] buffer = new byte[length];

            stream.Position = offset;
            stream.Read(buffer, 0, length);

            return new MemoryStream(buffer);

        }

        /// <summary>
        /// Tests the predicate before each read, so data that is already sufficient returns without
        /// touching the device. Otherwise it sleeps 20 ms and reads more, and once the deadline
        /// passes it flushes and throws TimeoutException. bodyLength is used only in that message.
        /// </summary>
        private Stream ProcessInputData(Stream stream,
            DateTime finish, Func<Stream, bool> isLongEnough, int bodyLength)
        {
            bool finished = false;
            IDeviceAccessor accessor = access;

            while (!finished)
            {
				if (isLongEnough(stream))
                {
                    finished = true;
                }
                else
                {
                    if (finish < DateTime.Now)
                    {
						Flush();
                        throw new TimeoutException($"Timeout ({packetSequenceNumber}), got: {stream.Length} bytes, expecting: {bodyLength} bytes\n");
                    }
                    else
                    {
                        // Dispose sets access to null, so reads after disposal end here.
                        if (accessor.IsNull()) throw new IOException("Connection Has Been Closed");

                        Thread.Sleep(20);
                        accessor.Read(stream);
                    }
                }
            }
            return stream;
        }

        /// <summary>
        /// Pushes a flush packet, then resets the accessor and logs the reset result with the
        /// current stack trace.
        /// </summary>
        private void Flush()
        {
            PushFlush();
            Log.AtDebug("Flushing USB by Reset " + access.Reset() + new StackTrace().ToString());
		}

        /// <summary>
        /// Sends a header-only Set of Resource.Flush with Push status and reads twice, logging only
        /// the byte count. Any error is logged and swallowed, so Flush still goes on to Reset.
        /// </summary>
        private void PushFlush()
        {
            using(var stream = new MemoryStream())
            {
                var header = new PacketHeader
                {
                    Resource = Resource.Flush,
                    Command = Command.Set,
                    TargetSlot = 0,
                    Status = PacketStatus.Push
                };

                var packetStream = WriteHeader(header);
                packetStream.Position = 0;

                try
                {
                    Accessor.Write(packetStream, (int)packetStream.Length);
                    var response = new MemoryStream();
                    Accessor.Read(response);
                    Accessor.Read(response);

                    Log.AtDebug($"Attempted to flush USB, read back: {response.Length}");
                }
                catch(Exception e)
                {
                    e.Log("Flush USB threw");
                }
            }


        }

        /// <summary>
        /// Until 12 bytes have arrived the predicate is false. After that it reads the
        /// header-length word and waits for 12 plus that many bytes. Example: header length 30
        /// returns once at least 42 bytes are buffered.
        /// </summary>
        private Stream ReadHeader(DateTime finish)
        {
            return
                ProcessInputData(new MemoryStream(), finish, 
                    s => {
						
                        int wait_for_length = -1;
                        if (s.Length >= PreHeaderLength)
                        {
                            wait_for_length = (int)ReadHeaderLength(s, HeaderLengthPosition);
                        }

                        var preHeaderArrived = s.Length >= PreHeaderLength; 
                        return preHeaderArrived && s.Length >= wait_for_length + PreHeaderLength;
                    } , PreHeaderLength);
        }

        /// <summary>
        /// Deserializes the bytes after the pre-header, sized by the length word at offset 8, and
        /// throws InvalidProgramException if fewer have arrived. The key and CRC words are not
        /// checked here; HeaderLength is filled from the length word.
        /// </summary>
        public static PacketHeader ParseHeader(Stream stream)
        {
            var headerStream = new MemoryStream();
			var length = (int)HandShakingProtocol.ReadHeaderLength(stream, HandShakingProtocol.HeaderLengthPosition);

			if (stream.Length < PreHeaderLength + length)
            {
                throw new InvalidProgramException();
            }

            byte[] header = new byte[length];
            stream.Position = PreHeaderLength;
            stream.Read(header, 0, header.Length);
            headerStream.Write(header, 0, header.Length);
            headerStream.Position = 0;

            var response = Serializer.Deserialize<PacketHeader>(headerStream);
            response.HeaderLength = length;

            return response;
        }

        /// <summary>
        /// Reads 4 bytes at HeaderLengthPosition in BitConverter's byte order, the same order
        /// AddWord writes.
        /// </summary>
        private static uint ReadHeaderLength(Stream stream, int position)
        {
            byte[] length = new byte[4];
            stream.Position = HeaderLengthPosition;
            stream.Read(length, 0, 4);
            return BitConverter.ToUInt32(length, 0);
        }

        /// <summary>
        /// Serializes starting at offset 12, leaving a zero-filled gap that AddPreHeader then fills
        /// in.
        /// </summary>
        public static Stream WriteHeader(PacketHeader header)
        {
            var stream = new MemoryStream();
            stream.Position = PreHeaderLength;
            Serializer.Serialize(stream, header);

            AddPreHeader(stream);

			return stream;
        }

        /// <summary>
        /// CRC32.Calculate is called with the stream positioned at the serialized header. The third
        /// word is the total length minus 12; for example, a 30-byte header gives a 42-byte stream
        /// and a length word of 30.
        /// </summary>
        private static void AddPreHeader(Stream stream)
        {
            stream.Position = PreHeaderLength;
            var crc = CRC32.Calculate(stream);

            stream.Position = 0;
            AddWord(stream, PreHeaderKey);
            AddWord(stream, crc);
            AddWord(stream, (uint)(stream.Length - PreHeaderLength));
            stream.Position = 0;
        }

        private static void AddWord(Stream stream, uint word)
        {
            stream.Write(BitConverter.GetBytes(word), 0, 4);
        }

        /// <summary>
        /// On a mismatch it waits 5 seconds, reads and discards whatever has arrived, then throws
        /// InvalidOperationException.
        /// </summary>
        private void ThrowOutMismatch(PacketHeader header)
        {
            if (header.SequenceNumber != packetSequenceNumber)
            {
                var waste = new MemoryStream();
                Thread.Sleep(5000);
                access.Read(waste);
                Log.AtDebug($"After Out of Sync message, read {waste.Length} additional bytes");
                throw new InvalidOperationException(
                    $"Expected sequence {packetSequenceNumber}, but found {header.SequenceNumber}");
            }
        }

        /// <summary>
        /// BadRequest throws DataMisalignedException. Busy is tested before the
        /// greater-than-BadRequest check, so it always yields DeviceBusyException, which
        /// ProcessPacket does not count as a timeout. Other accepted headers are passed to the
        /// Device.
        /// </summary>
        private void ProcessHeader(PacketHeader header, bool canIncrement)
        {
            (header.Status == PacketStatus.BadRequest).Throws<DataMisalignedException>(
                FormatStatusCode(header));

            if (header.Status.Equals(PacketStatus.Busy))
            {
                throw new DeviceBusyException(FormatStatusCode(header));
            }

            if (header.Status > PacketStatus.BadRequest)
            {
                throw new InvalidOperationException(FormatStatusCode(header));
            }

            if (Device.IsNotNull())
            {
                Device.ProcessHeader(header, canIncrement);
            }
        }
        
        private string FormatStatusCode(PacketHeader header)
        {
            return string.Format("Device returned a {0} status during an {1} {2} operation for message {3}",
                header.Status.Name(), header.Command.Name(), header.Resource.Name(), header.SequenceNumber);
        }


        /// <summary>
        /// &amp;&amp; binds tighter than ||, so NULL and SafeConfigSend use the long timeout only
        /// for Set, while the commit and firmware resources use it for every command.
        /// </summary>
        private int GetTimeout(Command command, Resource resource)
        {
            var time = this.short_timeout;
            if (resource == Resource.CONFIG_COMMIT ||
                resource == Resource.META_COMMIT ||
                resource == Resource.NULL && command == Command.Set ||
                resource == Resource.SafeConfigCommit ||
                (resource == Resource.SafeConfigSend && command == Command.Set) ||
                resource == Resource.FirmwareCommit ||
                resource == Resource.FirmwareImage)
            {
                time = this.long_timeout;
            }

            return time;
        }

        public bool Activate(string fileName)
        {
            throw new NotSupportedException();
        }

        public void Deactivate()
        {
        }

        public bool IsActive
        {
            get { return true; }
        }

        /// <summary>
        /// Flushes while the accessor is still usable, then disposes it and sets it to null.
        /// </summary>
        public void Dispose()
        {
            Log.AtWarning("Disposing of protocol");
            this.Flush();
            access.Dispose();
            access = null;
        }

        public void Start()
        {
        }

        public void Stop()
        {
        }
    }
}
