/*
 * Defines WCF message contracts whose headers carry a sequence number; Snapshot also streams
 * record data as its body, which Encode fills by copying a caller's stream into memory.
 */
using System.IO;
using System.ServiceModel;
namespace Normevex.Core.Collection
{
	[MessageContract]
	public class SnapshotId
    {
		public SnapshotId()
		{
			SequenceId = 0;
		}

		[MessageHeader]
		public ulong SequenceId { get; set; }
	}

	[MessageContract]
	public class Snapshot
	{
		public Snapshot()
		{
			SequenceId = 0;
			SnapshotRecords = new MemoryStream();
		}

		[MessageHeader]
		public ulong SequenceId { get; set; }

		[MessageBodyMember]
		public Stream SnapshotRecords { get; set; }

		public static Snapshot Encode(Stream snapshot, ulong sequenceNumber)
		{
			var message = new Snapshot();
			// A null source yields SequenceId 0 and an empty body.
			if(snapshot!=null)
			{
				snapshot.Position = 0;
				snapshot.CopyTo(message.SnapshotRecords);
				// Rewinds the copy so it is sent from its start.
				message.SnapshotRecords.Position = 0;
				message.SequenceId = sequenceNumber;
				// Rewinds the caller's stream again so they can reuse it.
				snapshot.Position = 0;
			}
			return message;
		}
	}
}
