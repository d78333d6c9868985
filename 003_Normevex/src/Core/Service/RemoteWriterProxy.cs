/*
 * Implements the buffered data writer interface by sending configuration and data records to a
 * remote data server rather than writing files. Initialize stores a database name that works as a
 * switch: WriteConfiguration and WriteData send nothing while it is null or empty, and CloseWriter
 * sets it to empty. Each send serializes the records into a RemoteDataResponse with HasMore false
 * and a UTC time, gets a server from the factory, and logs any failure with the instance id
 * instead of throwing.
 */
namespace Normevex.Core.Service
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Extensions;
    using Interfaces;
    using Normevex.Core.Client.Helpers;
    using Normevex.Core.DataTranslator;
    using Normevex.Core.Domain;
    using Normevex.Core.Model;

    public class RemoteWriterProxy : IBufferedDataWriter
    {
        /// <summary>
        /// Get is called on each write rather than once at construction.
        /// </summary>
        protected IFactory<IRemoteDataServer> remoteDataServer;
        protected string databaseName;
        /// <summary>
        /// Appears only in the failure log messages, to tell writers apart.
        /// </summary>
        protected long instanceId;

        public RemoteWriterProxy(IFactory<IRemoteDataServer> remoteDataServer, long instance)
        {
            // Rejects a null factory at construction, with the given message.
            remoteDataServer.IsNull().Throws<NullReferenceException>("Did not provide remote data server");
            this.remoteDataServer = remoteDataServer;
            instanceId = instance;
        }

        public string Error { get; private set; }

        public string DatabaseName
        {
            get
            {
                return databaseName;
            }
        }

        public string GetCurrentFileName(CrashFileTypes fileType, string description)
        {
            throw new NotImplementedException();
        }

        public long GetFileSize(CrashFileTypes fileType)
        {
            throw new NotImplementedException();
        }

        public void WriteInformation(Stream infoStream, string infoName)
        {
            throw new NotImplementedException();
        }

        public bool SaveFile(string fileName)
        {
            throw new NotImplementedException();
        }

        public void Delete(string fileName)
        {
            throw new NotImplementedException();
        }

        public bool DeleteOldestData(Func<bool> needDeleteMore)
        {
            throw new NotImplementedException();
        }

        public void DeleteDirectory(string directoryName)
        {
            throw new NotImplementedException();
        }

        public void Initialize(string databaseName)
        {
            // Storing a non-empty name is what enables the two write methods.
            this.databaseName = databaseName;
        }

        public void CloseWriter()
        {
            // Setting the name to empty turns off later WriteConfiguration and WriteData calls
            // until Initialize is called again.
            databaseName = string.Empty;
        }

        /// <summary>
        /// The name passed to Initialize decides whether anything is sent. Always returns an empty string, and failures are logged with the
        /// instance id, not thrown.
        /// </summary>
        public string WriteConfiguration(IList<Record> configRecords, DateTime timestamp, bool fromCms)
        {
            try
            {
                // LastTime is the caller's timestamp converted to UTC. A Local or Unspecified
                // DateTime is shifted by the machine's offset, and a Utc value is kept as it is.
                if (this.databaseName.IsNotNullOrEmpty())
                {
                    var dataResponse = new RemoteDataResponse
                    {
                        Data = configRecords.ToStream(),
                        HasMore = false,
                        LastTime = timestamp.ToUniversalTime()
                    };

                    remoteDataServer.Get().UpdateConfiguration(dataResponse);
                }
            }
            catch (Exception e)
            {
                e.Log("Failed to Update Remote Configuration: " + this.instanceId);
            }

            return string.Empty;
        }

        /// <summary>
        /// The databaseName parameter is not the one checked. The guard reads the field set by
        /// Initialize, and only endTime is sent from the time arguments.
        /// </summary>
        public string WriteData(string databaseName, CrashFileTypes fileType, IList<Record> dataRecords, DateTime startTime, DateTime endTime, string description)
        {
            try
            {
                if (this.databaseName.IsNotNullOrEmpty())
                {
                    // Keeps only ReferenceData and CmsEventRecordView records. For example, 5
                    // records of which 2 are ReferenceData send 2, and if none match, the server
                    // is not called at all.
                    var validDataRecords = dataRecords.Where(rec => rec is ReferenceData || rec is CmsEventRecordView).ToList();
                    if (validDataRecords.Any())
                    {
                        var dataResponse = new RemoteDataResponse
                        {
                            Data = validDataRecords.ToStream(),
                            HasMore = false,
                            LastTime = endTime.ToUniversalTime()
                        };

                        remoteDataServer.Get().WriteData(dataResponse);
                    }
                }
            }
            catch (Exception e)
            {
                // Logged and swallowed, so the caller gets the same empty string on success and on
                // failure.
                e.Log("Failed to Write Remote Data: " + this.instanceId);
            }

            return string.Empty;
        }

        public string AppendData(string databaseName, CrashFileTypes fileType, IList<Record> dataRecords, Range<DateTime> dataRange, string description)
        {
            throw new NotImplementedException();
        }

        public event Action HasDisconnectedEvent;

        public void HasDisconnected()
        {
            throw new NotImplementedException();
        }

        public void RegisterEvents(IService serviceEvents)
        {
            throw new NotImplementedException();
        }

        public void HeartBeat()
        {
            throw new NotImplementedException();
        }
    }
}
