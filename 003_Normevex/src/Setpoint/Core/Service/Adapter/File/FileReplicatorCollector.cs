/*
 * Copies the files a rack lists over a remote file-transfer connection into a local folder named
 * after the database alias, one file per processing pass. ConfigureInner reads the rack
 * configuration. When its system record has HD enabled, it connects, queues remote names with no
 * matching local file, and moves to Configured. ProcessDataInner then fetches the head of the
 * queue, dequeues it only on success, and reports progress against the count taken when the queue
 * was filled. With DeleteDataInsteadOfExport set, passes ask the data server to clear data and
 * rebuild the list instead. A disconnect or a failed file sets InError.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Normevex.Core.Collection;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Domain.Service;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Service.Adapter;

namespace Setpoint.Core.Service.Adapter.File
{
	public class FileReplicatorCollector : CollectorBase
	{
		#region [ Properties ]
		private readonly IRemoteFileTransferConnector remoteFileTransferConnector;
		private readonly IFactory<ISetpointRack> configRetrievalFactory;
		private readonly IFactory<IRemoteDataServer> dataServerFactory;
		private readonly string localFolder;

		/// <summary>
		/// Queue size when the list was last built; the progress denominator, so 10 queued with 4
		/// dequeued reports 40.00% (4 of 10).
		/// </summary>
		private int fileListCount;
		/// <summary>
		/// Remote names still to copy; the head stays in place until it is written successfully, so
		/// a failing file is retried every pass.
		/// </summary>
		private readonly Queue<string> fileListQueue = new Queue<string>();
		private IBulkFileDataRetrieval fileRetrieval;
		private string errorMessage;
		private string fileBeingProcessed;

		/// <summary>
		/// Cleared at the start of each file pass and set only when ProcessFile throws.
		/// </summary>
		private volatile bool isInError;

		public bool DeleteDataInsteadOfExport { get; set; }

		public AdapterDeviceRecordView DeviceConfiguration { get; set; }
		#endregion

		#region [ CTor ]
		public FileReplicatorCollector(Guid rackId, int stateMachineRateMs, string databaseAlias,
			uint initialState,
			IFactory<ISetpointRack> remoteConfigFactory,
			IRemoteFileTransferConnector remoteFileTransferConnector,
			IFactory<IRemoteDataServer> remoteDataServerFactory,
			string baseFolder)
			: base(rackId, null, null, "File Replicator", "FILE_COPY", (RackConfigurationState)initialState,
				StatusDisplayOrder.Initial, stateMachineRateMs) //Adjust for REALTIME through base class
		{
			this.remoteFileTransferConnector = remoteFileTransferConnector;
			configRetrievalFactory = remoteConfigFactory;
			dataServerFactory = remoteDataServerFactory;
			// Also used with an extension appended to name a sibling file of this folder.
			localFolder = Path.Combine(baseFolder, databaseAlias);
		}
		#endregion
		#region [ Methods ]
		#region [ Setup ]
		protected override void ConfigureInner()
		{
			try
			{
				// if in either of these states don't try to configure
				if ((GetStatus().State == RackConfigurationState.Configuring) || (GetStatus().State == RackConfigurationState.Configured)
					|| (GetStatus().State == RackConfigurationState.InError))
					return;

				// Setting Configuring first makes a repeated call return early. If GetFileList
				// returns false, the state is left at Configuring.
				SetState(RackConfigurationState.Configuring, false);
				if (GetFileList())
					SetState(RackConfigurationState.Configured, false);
			}
			catch (Exception e)
			{
				string statusText = "Failed to configure File Backfiller: " + e.Message;
				e.Log(statusText);
				SetState(RackConfigurationState.InError, false, statusText);
			}
			finally
			{
				// Start runs only when configuration neither finished, failed nor stopped, for
				// example when the system record is missing or HD is off.
				if (GetStatus().State != RackConfigurationState.InError
					&& GetStatus().State != RackConfigurationState.Configured
					&& GetStatus().State != RackConfigurationState.Stopped) 
					Start();
			}
		}

		/// <summary>
		/// Resets the queue and count first, so a rebuild never keeps old entries. Without an
		/// HD-enabled system record it disconnects and returns false. A failed connection throws
		/// TargetException, which ConfigureInner turns into InError.
		/// </summary>
		private bool GetFileList()
		{
			bool results = false;
			IList<Record> configRecords = GetConfiguration();
			fileListQueue.Clear();
			fileListCount = 0;
			SystemRecord sysRecord = (SystemRecord)configRecords.FirstOrDefault(rec => rec is SystemRecord);

			if ((sysRecord != null) && sysRecord.IsHDEnabled)
			{
				if (!remoteFileTransferConnector.Connect(GetFileTransferConnectionString(), null, null, null)
					|| remoteFileTransferConnector.FileTransferProxy == null)
					throw new TargetException("Could not connect to " + GetFileTransferConnectionString());

				// Removing before adding keeps a single subscription when the list is rebuilt
				// again, as DeleteData does.
				remoteFileTransferConnector.HasDisconnectedEvent -= ConnectionEventsHasDisconnectedEvent;
				remoteFileTransferConnector.HasDisconnectedEvent += ConnectionEventsHasDisconnectedEvent;

				fileRetrieval = remoteFileTransferConnector.FileTransferProxy;

				fileRetrieval.GetFiles(CrashFileTypes.Folder, new Guid(), DateTime.UtcNow, DateTime.UtcNow);
				GetFileList(sysRecord.RackName, configRecords);

				// The marker file sits beside the folder as localFolder plus the extension, and is
				// created empty only when missing.
				string path = string.Format("{0}.{1}", localFolder, MediaBase.CMSDBExtension);
				if (!System.IO.File.Exists(path))
				{
					if (!Directory.Exists(localFolder))
						Directory.CreateDirectory(localFolder);
					System.IO.File.Create(path).Dispose();
				}
				results = true;
			}
			else
				remoteFileTransferConnector.Disconnect();

			return results;
		}

		protected IList<Record> GetConfiguration()
		{
			var cfgAdapter = configRetrievalFactory.Get();
			var rackConfig = cfgAdapter.GetConfig();
			return rackConfig.ToObjects();
		}

		/// <summary>
		/// Measures deletion by rebuilding the list and comparing counts, so 20 before and 15 after
		/// reports 25.00% (Deleted 5 of 20). If the count did not drop, the collector stops.
		/// </summary>
		protected void DeleteData()
		{
			int initialCount = fileListCount;
			IRemoteDataServer delAdapter = dataServerFactory.Get();
			delAdapter.ClearData(CrashFileTypes.Folder);
			GetFileList(); //Rebuild the list
			string status = string.Format("{0:0.00}% (Deleted {1} of {2})", ((double)(initialCount - fileListCount) / initialCount) * 100, (initialCount - fileListCount), initialCount);
			SetState(RackConfigurationState.Partial, false, status);
			// Blocks the calling thread for five seconds after each deletion round.
			Thread.Sleep(5000); //Give the system a 5 seconds 
			if (initialCount == fileListCount) //in this case complete is really an error because nothing was deleted, we already know the file is there
				Stop();
		}

		protected override bool IsSupportedInner(AdapterDeviceRecordView deviceConfig)
		{
			// Only export devices are handled by this collector.
			return deviceConfig.Device.DeviceTypeEnum == DeviceType.Export;
		}

		protected override bool GetIsInitialized()
		{
            return true; //Nothing needs to be initialized
		}
		#endregion

		#region [ Process ]
		protected override DateTime GetTimeInner()
		{
			// Local time, not UTC.
			return DateTime.Now;
		}

		/// <summary>
		/// Handles at most one file per call. In delete mode, more than five queued names triggers
		/// another deletion round, and five or fewer is reported as complete.
		/// </summary>
		protected override void ProcessDataInner()
		{
			if (DeleteDataInsteadOfExport)
			{
				if (fileListQueue.Count > 5)
				{
					DeleteData();
				}
				else
				{
					SetState(RackConfigurationState.Complete, false, "File Deletion is complete");
				}
			} //Otherwise we are processing files
			else if (fileListQueue.Count > 0)
			{
				// Peek rather than Dequeue, so the name is removed only in the finally block after
				// a successful write.
				string fileName = fileListQueue.Peek();
				bool success = false;
				isInError = false;
				try
				{
					success = ProcessFile(fileName);
				}
				catch (Exception ex)
				{
					errorMessage = ex.Message;
					isInError = true;
				}
				finally
				{
					if (success && !isInError)
						fileListQueue.Dequeue(); //Success finished the file
					else
						fileBeingProcessed = fileName; //Failed if we set the value the front UI can tell us later
				}

				// Uses the count from the last list build, so a file retried after failure does
				// not advance the percentage.
				string status = string.Format("{0:0.00}% ({1}) ({2} of {3})", ((double)(fileListCount - fileListQueue.Count) / fileListCount) * 100, fileName, (fileListCount - fileListQueue.Count), fileListCount);
				SetState(RackConfigurationState.Partial, false, status);
				// Applied after the Partial status, so the error message replaces the progress
				// text.
				if (isInError)
				{
					SetState(RackConfigurationState.InError, false, errorMessage);
					fileBeingProcessed = fileName;
				}
			}
			else
			{
				SetState(RackConfigurationState.Complete, false, "File Replication is complete");
			}
		}

		/// <summary>
		/// Rejects names that resolve outside the local folder before anything is fetched. Returns
		/// false when the combined path has no directory part. File.Create overwrites any existing
		/// local copy.
		/// </summary>
		protected bool ProcessFile(string fileName)
		{
			var path = Path.Combine(localFolder, fileName);
			if (!IsInsideLocalFolder(path))
				throw new IOException("File name resolves outside of the local folder: " + fileName);
            CMSFileContent file = fileRetrieval.GetFile(fileName);
			string dir = Path.GetDirectoryName(path);
			if (dir.IsNotNull())
			{
				Directory.CreateDirectory(dir);
				// Writers in this process that use the same path, differing only in case, lock the
				// same interned string and take turns.
				lock (string.Intern(path.ToLower()))
				{
					using (FileStream writer = System.IO.File.Create(path))
					{
						file.FileContent.CopyTo(writer);
					}
				}
				return true;
			}
			else
				return false;
		}
		#endregion

		#region [ Utility ]
		/// <summary>
		/// A separator is appended to the base, so a sibling such as "alias2" does not pass as
		/// being inside "alias". The comparison ignores case.
		/// </summary>
		private bool IsInsideLocalFolder(string path)
		{
			string basePath = Path.GetFullPath(localFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
				+ Path.DirectorySeparatorChar;
			return Path.GetFullPath(path).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
		}

		protected void GetFileList(string rackName, IList<Record> configRecords)
		{
			IList<string> remoteFiles = GetRemoteFileList(rackName, configRecords);
			IList<string> localFiles = GetLocalFileList();

			foreach (string partialFileName in remoteFiles)
			{
				// In delete mode every remote file is queued so the count reflects what is on the
				// rack. Otherwise only files with no local path ending in the remote name are
				// queued. The names are compared lowercased, so the match ignores case; a file is
				// fetched and written by the name the rack lists.
				if (DeleteDataInsteadOfExport || !localFiles.Any(locFile => locFile.EndsWith(partialFileName.ToLower())))
					fileListQueue.Enqueue(partialFileName);
			}
			// The count is fixed here and only changes on the next rebuild.
			fileListCount = fileListQueue.Count;
		}

		/// <summary>
		/// Full paths under the folder, all subdirectories included and lowercased for the
		/// case-insensitive match. The result is empty when the folder does not exist.
		/// </summary>
		protected IList<string> GetLocalFileList()
		{
			var results = new List<string>();
			if (Directory.Exists(localFolder))
				results = Directory.EnumerateFiles(localFolder, "*.*", SearchOption.AllDirectories).ToList().ConvertAll(f => f.ToLower());

			return results;
		}

		/// <summary>
		/// Builds folder paths under the rack name: Configuration, FTR, FTC, one WF subfolder per
		/// Waveform record id, then EV and REF. The result is empty when no file proxy is set.
		/// </summary>
		protected IList<string> GetRemoteFileList(string rackName, IList<Record> configRecords)
		{
			var results = new List<string>();
			if (fileRetrieval != null)
			{
				var folders = new List<string>
				{
					Path.Combine(rackName, @"Configuration"),
					Path.Combine(rackName, @"FTR"),
					Path.Combine(rackName, @"FTC")
				};

				//waveforms
				foreach (var waveformId in configRecords.Where(rec => rec is Waveform).ToList().ConvertAll(rec => rec.Id))
				{
					folders.Add(Path.Combine(rackName, "WF", waveformId.ToString()));
				}

				//events and Alarms
				folders.Add(Path.Combine(rackName, @"EV"));
				//RF Sweep Data
				folders.Add(Path.Combine(rackName, @"REF"));

				foreach (var folder in folders)
				{
					results.Append(fileRetrieval.GetFileList(folder).ToList());
				}
			}
			return results;
		}

		protected string GetConnectionString()
		{
			// Spaces anywhere in the configured device address are removed before it is placed in
			// the URI.
			string serverName = DeviceConfiguration["DeviceIPAddress"].ToString().Replace(" ", "").Trim();
			int port = RemoteDataServer.DefaultPort;
			return string.Format("net.tcp://{0}:{1}/SetpointDataSource", serverName, port);
		}

		protected string GetFileTransferConnectionString()
		{
			string serverName = DeviceConfiguration["DeviceIPAddress"].ToString().Replace(" ", "").Trim();
			int port = RemoteFileTransferServer.DefaultPort;
			return string.Format("net.tcp://{0}:{1}/SetpointFileDataSource", serverName, port);
		}
		#endregion
		#region [ Stop ]
		protected override void StopInner()
		{
			// The handler is removed and the proxy dropped, so a later disconnect no longer sets
			// InError and GetRemoteFileList returns nothing until the list is rebuilt.
			remoteFileTransferConnector.HasDisconnectedEvent -= ConnectionEventsHasDisconnectedEvent;
			fileRetrieval = null;
			base.StopInner();
		}
		#endregion
		#region [ Event Handlers ]
		protected void ConnectionEventsHasDisconnectedEvent()
		{
			// Any disconnect of the connector puts the collector in InError, including during a
			// file copy.
			var message = "Rack has disconnected";
			SetState(RackConfigurationState.InError, false, message);
		}
		#endregion
		#endregion
	}
}
