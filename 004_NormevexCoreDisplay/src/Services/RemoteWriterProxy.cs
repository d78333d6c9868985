/*
 * Forwards configuration and reference or CMS event records to a remote data server, while the
 * other writer operations throw NotSupportedException. Writes happen only while DatabaseName is
 * non-empty: Initialize sets it and CloseWriter clears it, turning later writes into no-ops. Each
 * write serializes records into a single RemoteDataResponse with HasMore false, logs rather than
 * rethrows any failure, and returns an empty string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Normevex.Core.Domain;
using Normevex.Core.DataTranslator;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Client.Helpers;

namespace Normevex.CoreDisplay.Services
{
    public class RemoteWriterProxy : IBufferedDataWriter
    {
        /// <summary>
        /// Required at construction; Get() is called for each write.
        /// </summary>
        private readonly IFactory<IRemoteDataServer> remoteDataServer;

        /// <summary>
        /// Tags failure log messages.
        /// </summary>
        private readonly long instanceId;

        public string Error { get; private set; }
        public string DatabaseName { get; private set; }

        #region Constructor

        public RemoteWriterProxy(IFactory<IRemoteDataServer> remoteDataServer, long instance)
        {
            this.remoteDataServer = remoteDataServer ?? throw new ArgumentNullException("remoteDataServer", "Did not provide remote data server");
            instanceId = instance;
        }

        #endregion

        #region IBufferDataWriter members

        public string GetCurrentFileName(CrashFileTypes fileType, string description)
        {
            throw new NotSupportedException();
        }

        public long GetFileSize(CrashFileTypes fileType)
        {
            throw new NotSupportedException();
        }

        public void WriteInformation(Stream infoStream, string infoName)
        {
            throw new NotSupportedException();
        }

        public bool SaveFile(string fileName)
        {
            throw new NotSupportedException();
        }

        public void Delete(string fileName)
        {
            throw new NotSupportedException();
        }

        public bool DeleteOldestData(Func<bool> needDeleteMore)
        {
            throw new NotSupportedException();
        }

        public void Initialize(string databaseName)
        {
            DatabaseName = databaseName;
        }

        public void CloseWriter()
        {
            DatabaseName = string.Empty;
        }

        /// <summary>
        /// Sends all configuration records with LastTime set to the timestamp in UTC; fromCms is
        /// not used.
        /// </summary>
        public string WriteConfiguration(IList<Record> configRecords, DateTime timestamp, bool fromCms)
        {
            try
            {
                if (DatabaseName.IsNotNullOrEmpty())
                {
                    var message = new RemoteDataResponse() { Data = configRecords.ToStream(), HasMore = false, LastTime = timestamp.ToUniversalTime() };

                    remoteDataServer.Get().UpdateConfiguration(message);
                }
            }
            catch(Exception ex)
            {
                ex.Log("Failed to Update Remote Configuration: " + instanceId);
            }

            return string.Empty;
        }

        /// <summary>
        /// The databaseName and fileType arguments are not consulted; the gate is the DatabaseName
        /// property. Only ReferenceData and CmsEventRecordView records are sent, with endTime in
        /// UTC as LastTime. When none are present the server is told to clear reference data, so a
        /// batch holding only other record types clears the remote reference data.
        /// </summary>
        public string WriteData(string databaseName, CrashFileTypes fileType, IList<Record> dataRecords, DateTime startTime, DateTime endTime, string description)
        {
            try
            {
                if (DatabaseName.IsNotNullOrEmpty())
                {
                    var recs = dataRecords.Where(rec => rec is ReferenceData || rec is CmsEventRecordView).ToList();

                    if (recs.Any())
                    {
                        var message = new RemoteDataResponse() { Data = recs.ToStream(), HasMore = false, LastTime = endTime.ToUniversalTime() };

                        remoteDataServer.Get().WriteData(message);
                    }
                    else
                        remoteDataServer.Get().ClearData(CrashFileTypes.ReferenceData);
                }
            }
            catch(Exception ex)
            {
                ex.Log("Failed to Write Remote Data: " + instanceId);
            }

            return string.Empty;
        }

        public string AppendData(string databaseName, CrashFileTypes fileType, IList<Record> dataRecords, Range<DateTime> dataRange, string description)
        {
            throw new NotSupportedException();
        }
        #endregion
    }
}
