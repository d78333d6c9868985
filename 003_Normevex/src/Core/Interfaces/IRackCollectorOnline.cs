/*
 * A rack collector that also exposes its remote buffer and record events, its data time, the CMS
 * database and that database's reader/writer pair.
 */
using Normevex.Core.Collection;
using Normevex.Core.Service;

namespace Normevex.Core.Interfaces
{
	public interface IRackCollectorOnline : IRackCollector
	{
		ISetpointRackBufferEvents RemoteBufferEvents { get; }
		IDataTime RemoteDataTime { get; }
		ISetpointRackRecordEvents RemoteRackEvents { get; }
		CMSDatabase RemoteCMSDatabase { get; }
		ReaderWriterPair RemoteCMSDatabaseReaderWriter { get; }
	}
}
