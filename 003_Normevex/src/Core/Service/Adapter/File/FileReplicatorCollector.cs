/*
 * Copies a rack's files from a remote file-transfer service into a local folder, one file per
 * state-machine tick. ConfigureInner reads the rack configuration and connects when the system
 * record has HD enabled. It then fills fileListQueue with the remote files not yet present locally
 * and fixes fileListCount as the total. ProcessDataInner takes the head of the queue, writes it
 * under localFolder, and reports progress until the queue empties. The queue and the error fields
 * are shared between these two paths, so configuring must run before processing has anything to
 * do.
 */
using Normevex.Core.Collection;
using Normevex.Core.DataTranslator;
using Normevex.Core.DataTranslator.Backfill;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Domain.Service;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Normevex.Core.Service.Adapter.File
{
	public class FileReplicatorCollector : CollectorBase
	{
		protected IRemoteFileTransferConnector remoteFileTransferConnector = null;
		protected int fileListCount = 0;
		protected IBulkFileDataRetrieval fileRetrieval;
		protected IFactory<ISetpointRack> configRetrievalFactory;
		protected volatile bool isInError = false;
		protected string errorMessage;
		protected string fileBeingProcessed;
        public RackCollectionConfiguration RackConfiguration { get; set; }
		protected Queue<string> fileListQueue = new Queue<string>();
		protected string localFolder;
		protected string databaseName;

		/// <summary>
		/// The local target folder is baseFolder joined with databaseAlias, and the same alias is
		/// used as the display name prefix.
		/// </summary>
		public FileReplicatorCollector(Guid rackId, int stateMachineRateMs, string databaseAlias, uint initialState, IFactory<ISetpointRack> remoteConfigFactory, IRemoteFileTransferConnector remoteFileTransferConnector, string baseFolder)
			: base(rackId, null, null, "File Replicator", "FILE_COPY", (RackConfigurationState)initialState, stateMachineRateMs)
		{
			this.remoteFileTransferConnector = remoteFileTransferConnector;
			this.configRetrievalFactory = remoteConfigFactory;
			this.databaseName = databaseAlias;
			this.localFolder = Path.Combine(baseFolder, this.databaseName);
		}

		protected override void ConfigureInner()
		{
			try
			{
				// A collector that is configuring, configured or failed is left alone, so repeated
				// calls cannot rebuild the queue mid-replication.
				if (GetStatus().State == RackConfigurationState.Configured || GetStatus().State == RackConfigurationState.InError || GetStatus().State == RackConfigurationState.Configuring)
					return;

				SetState(RackConfigurationState.Configuring, false);

                IList<Record> configRecords = GetConfiguration();

				// The queue and count are reset before any connection attempt, so a failed
				// configure leaves nothing from an earlier run to process.
				fileListQueue.Clear();
				fileListCount = 0;

				remoteFileTransferConnector.Disconnect();

                SystemRecord sysRec = (SystemRecord)configRecords.FirstOrDefault(rec => rec is SystemRecord);

				// Without a system record that has HD enabled, no connection is made and the state
				// stays Configuring, which lets the finally block call Start.
				if (sysRec != null && sysRec.IsHDEnabled)
				{
					if (!remoteFileTransferConnector.Connect(GetFileTransferConnectionString(), string.Empty, string.Empty, string.Empty, true, false) || remoteFileTransferConnector.FileTransferProxy == null)
					{
						throw new TargetException("Could not connect to " + GetFileTransferConnectionString());
					}

					// The handler is removed before it is added so that configuring again never
					// attaches it twice.
					remoteFileTransferConnector.HasDisconnectedEvent -= ConnectionEvents_HasDisconnectedEvent;
					remoteFileTransferConnector.HasDisconnectedEvent += ConnectionEvents_HasDisconnectedEvent;

					fileRetrieval = remoteFileTransferConnector.FileTransferProxy;

					List<CMSFileContent> folders = fileRetrieval.GetFiles(CrashFileTypes.Folder, Guid.Empty, DateTime.UtcNow, DateTime.UtcNow).ToList();

                    this.GetFileList(sysRec.RackName, configRecords);

					// The placeholder file is named localFolder plus "." plus the CMS extension,
					// and it is created empty only when missing.
					string localDBName = string.Format("{0}.{1}", localFolder, DataTranslator.MediaBase.CMSDBExtension);

					if (!System.IO.File.Exists(localDBName))
					{
						if (!Directory.Exists(localFolder))
						{
							Directory.CreateDirectory(localFolder);
						}

						System.IO.File.Create(localDBName).Dispose();
					}

					SetState(RackConfigurationState.Configured, false);
				}
			}
			catch (Exception ex)
			{
				string message = "Failed to configure File Backfiller: " + ex.Message;
				ex.Log(message, DisplayName);
				SetState(RackConfigurationState.InError, false, message);
			}
			finally
			{
				// Start runs only when configuring ended in none of InError, Configured or
				// Stopped.
				if (GetStatus().State != RackConfigurationState.InError && GetStatus().State != RackConfigurationState.Configured && GetStatus().State != RackConfigurationState.Stopped)
				{
					Start();
				}
			}
		}

		protected IList<Record> GetConfiguration()
		{
			Stream configStream = configRetrievalFactory.Get().GetConfig();
			IList<Record> configRecords = configStream.ToObjects<Record>();
			return configRecords;
		}

		/// <summary>
		/// A destination matches when it is a MAPPING whose ServerName parses to this rack's id and
		/// whose DatabaseName parses to the id of a CMSFILE destination in matchingDestinations.
		/// </summary>
		protected override bool IsSupportedInner(Guid rackId, AdapterDatabase destination, IList<AdapterDatabase> matchingDestinations)
		{
			bool retVal = false;

			if (destination.DatabaseType == DatabaseType.MAPPING)
			{
				Guid destRackId = Guid.Empty;
				Guid matchingDestId = Guid.Empty;

				if (Guid.TryParse(destination.ServerName, out destRackId) && destRackId == rackId && Guid.TryParse(destination.DatabaseName, out matchingDestId))
				{
					AdapterDatabase matchingDestination = matchingDestinations.FirstOrDefault(dest => dest.Id == matchingDestId);

					if (matchingDestination != null)
					{
						retVal = matchingDestination.DatabaseType == DatabaseType.CMSFILE;
					}
				}
			}

			return retVal;
		}

		protected override bool GetIsInitialized()
		{
			return true;
		}

		protected override DateTime GetTimeInner()
		{
			return DateTime.Now;
		}

		protected override void ProcessDataInner()
		{
			// The head is only peeked, so a file that fails stays first and is tried again on the
			// next call.
			if (fileListQueue.Count > 0)
			{
				string fileName = fileListQueue.Peek();
				bool wasProcessed = false;

				// isInError is cleared for each attempt, so one failure does not carry over into
				// the next tick.
				isInError = false;

				try
				{
					wasProcessed = ProcessFile(fileName);
				}
				catch (Exception ex)
				{
					errorMessage = ex.Message;
					isInError = true;
				}
				finally
				{
					if (wasProcessed && !isInError)
					{
						fileListQueue.Dequeue();
					}
					else
					{
						this.fileBeingProcessed = fileName;
					}
				}

				// Progress is counted from files already dequeued: with fileListCount 4 and 3 left
				// after a success, this reads "25.00% (name) (1 of 4)". The queue is non-empty
				// here, so fileListCount is at least 1 and there is no division by zero.
				string stateMessage = string.Format("{0:0.00}% ({1}) ({2} of {3})", ((double)(fileListCount - fileListQueue.Count) / (double)fileListCount) * 100.00, fileName, fileListCount - fileListQueue.Count, fileListCount);

				SetState(RackConfigurationState.Partial, false, stateMessage);

				// The Partial state is set first and then replaced by InError, so the failed file
				// name is kept in fileBeingProcessed.
				if (isInError)
				{
					SetState(RackConfigurationState.InError, false, errorMessage);
					this.fileBeingProcessed = fileName;
				}
			}
			else
			{
				SetState(RackConfigurationState.Complete, false, "File Replication is complete");
			}
		}

		protected bool ProcessFile(string fileName)
		{
			// Names from the remote list can hold relative segments, so the combined path is
			// checked before anything is fetched or written.
			string localFileName = System.IO.Path.Combine(localFolder, fileName);

			if (!IsInsideLocalFolder(localFileName))
			{
				throw new InvalidOperationException("File name resolves outside of the local folder: " + fileName);
			}

			CMSFileContent file = fileRetrieval.GetFile(fileName);
			string localFolderName = System.IO.Path.GetDirectoryName(localFileName);
			System.IO.Directory.CreateDirectory(localFolderName);
			// The lock object is the interned lower-case path, shared process-wide. Writes to the
			// same file are serialised even when the path differs only by letter case.
			lock (string.Intern(localFileName.ToLower()))
			{
				// File.Create truncates an existing file, so a retried file is rewritten from the
				// start.
				using (FileStream fs = System.IO.File.Create(localFileName))
				{
					file.FileContent.CopyTo(fs);
				}
			}

			return true;
		}

		private bool IsInsideLocalFolder(string path)
		{
			// A trailing separator is forced onto the base path so that a sibling such as "db2"
			// does not pass as inside "db". An empty localFolder falls back to the current
			// directory.
			string baseFolder = Path.GetFullPath(string.IsNullOrEmpty(localFolder) ? "." : localFolder)
				.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			string fullPath = Path.GetFullPath(path);
			return fullPath.StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase);
		}

		protected void GetFileList(string rackName, IList<Record> configRecords)
		{
			IList<string> remoteFileList = GetRemoteFileList(rackName, configRecords);
			IList<string> localFileList = GetLocalFileList();

			foreach (string partialFileName in remoteFileList)
			{
				// Both lists are lower-case, and a remote name counts as present when any local
				// full path ends with it. For example, a local "...\db\rack\ftr\a.dat" covers the
				// remote name "rack\ftr\a.dat".
				if (!localFileList.Any(locFile => locFile.EndsWith(partialFileName)))
				{
					fileListQueue.Enqueue(partialFileName);
				}
			}

			// The count is fixed here as the denominator for the progress messages.
			fileListCount = fileListQueue.Count;
		}

		protected IList<string> GetLocalFileList()
		{
			IList<string> retVal = new List<string>();

			if (Directory.Exists(localFolder))
			{
				retVal = Directory.EnumerateFiles(localFolder, "*.*", SearchOption.AllDirectories).ToList().ConvertAll<string>(f => f.ToLower());
			}

			return retVal;
		}

		protected IList<string> GetRemoteFileList(string rackName, IList<Record> configRecords)
		{
			IList<string> retVal = new List<string>();

			if (fileRetrieval != null)
			{
				List<string> folderList = new List<string>();
				folderList.Add(System.IO.Path.Combine(rackName, "Configuration"));
				folderList.Add(System.IO.Path.Combine(rackName, "FTR"));
				folderList.Add(System.IO.Path.Combine(rackName, "FTC"));

				// One waveform folder is added for each Waveform record id in the configuration,
				// between the FTC and EV folders.
				List<Guid> waveformIdList = configRecords.Where(rec => rec is Waveform).ToList().ConvertAll<Guid>(rec => rec.Id);

				foreach (Guid id in waveformIdList)
				{
					folderList.Add(System.IO.Path.Combine(rackName, "WF", id.ToString()));
				}

				folderList.Add(System.IO.Path.Combine(rackName, "EV"));
				folderList.Add(System.IO.Path.Combine(rackName, "REF"));

				foreach (string folder in folderList)
				{
					retVal.Append(fileRetrieval.GetFileList(folder).ToList().ConvertAll<string>(f => f.ToLower()));
				}
			}

			return retVal;
		}

		protected override string GetDisplayName()
		{
			string retVal = this.databaseName + ": Replicator";
			return retVal;
		}

		protected string GetConnectionString()
		{
			// Spaces are removed from the configured IP address before building the address on
			// port 8003.
			string hostname = RackConfiguration.IPAddress.Replace(" ", "").Trim();
			int port = 8003;
			string retVal = string.Format(@"net.tcp://{0}:{1}/SetpointDataSource", hostname, port);

			return retVal;
		}

		protected string GetFileTransferConnectionString()
		{
			// This uses the same cleaned host as GetConnectionString, on port 8001, and is the
			// address ConfigureInner connects to.
			string hostname = RackConfiguration.IPAddress.Replace(" ", "").Trim();
			int port = 8001;
			string retVal = string.Format(@"net.tcp://{0}:{1}/SetpointFileDataSource", hostname, port);

			return retVal;
		}

		/// <summary>
		/// A dropped connection moves the collector to InError; configuring again is then skipped
		/// by the early return in ConfigureInner.
		/// </summary>
		protected void ConnectionEvents_HasDisconnectedEvent()
		{
			string message = "Rack has disconnected";
			SetState(RackConfigurationState.InError, false, message);
		}
	}
}
