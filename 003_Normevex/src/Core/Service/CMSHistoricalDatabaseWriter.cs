/*
 * Stores a historical database as folders of files: rack and CMS configuration, fast trend,
 * waveform, event and reference data, plus empty marker files whose names record which fast trend
 * time ranges hold data. Initialize binds the writer to a database. It rebuilds an in-memory map
 * of the current file per data type and key from the newest files on disk and, for non-CMS
 * connections, closes and merges the range markers. WriteData and AppendData write or extend files
 * and roll over to a new file when needed, while DeleteOldestData, ClearData and ClearFolder
 * remove data oldest-first. Most work runs under one shared lock, with per-file locks on interned
 * lower-case paths, and writes and deletes are reported through WrittenEvent or DeletedEvent on
 * background tasks.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Normevex.Core.Client.Helpers;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using static Normevex.Core.Domain.Relationship;
using Guid = System.Guid;

namespace Normevex.Core.Service
{
	public partial class CMSHistoricalDatabaseWriter : IBufferedDataWriter, IBufferedDataWriterEvents, IClientEvents, IClientService, IBufferedDataRemover
	{
		/// <summary>
		/// CleanseFastTrendRanges merges a range into the one before it when it starts no more than
		/// this many minutes after that range's end. For example, a range starting 10:31 after one
		/// ending 10:30 is joined, and one starting 10:33 is not.
		/// </summary>
		private const int MinimumRangeGapToleranceInMinutes = 2;

		/// <summary>
		/// Event resources kept in their own subfolders under the event folder; this order is the
		/// order in which event folders are searched, pruned and written.
		/// </summary>
		public static readonly IReadOnlyList<CommunicationDevice.Resource> CmsEventTypes = new List<CommunicationDevice.Resource>
			{ CommunicationDevice.Resource.AlarmEvents, CommunicationDevice.Resource.SystemEvents };

		/// <summary>
		/// Turns times into file time ids and back; file, folder and range marker names are built
		/// from the ids it returns.
		/// </summary>
		private readonly IFileTimeHelper fileNameTimeHelper;
		private readonly string nameId;
		private readonly bool isCmsConnection;
		private readonly object _lock = new object();
		/// <summary>
		/// Current file per data type, keyed within a type: the Guid.Empty string for fast trend
		/// and reference data, the waveform id for waveform types and the event resource name for
		/// events. Rebuilt from disk on Initialize and replaced as files roll over.
		/// </summary>
		private readonly IDictionary<CrashFileTypes, IDictionary<string, LastFileMetadata>> lastFileNameMap = new Dictionary<CrashFileTypes, IDictionary<string, LastFileMetadata>>();
		/// <summary>
		/// Pending roll-over requests per type; a waveform roll-over sets the entry for the
		/// waveform fast trend type, and the next CheckCreateNextFile for that type consumes it.
		/// </summary>
		private readonly IDictionary<CrashFileTypes, bool> createNewFile = new Dictionary<CrashFileTypes, bool>();
		/// <summary>
		/// Set by Initialize for non-CMS connections; the next fast trend write creates an open
		/// range marker and clears it.
		/// </summary>
		private bool doCreateOpenRangeFile;
		/// <summary>
		/// Base folder the map was last built for; SetupLastFileNameMap skips the rebuild while it
		/// is unchanged, and CloseWriter empties it to force one.
		/// </summary>
		private string lastBaseFolderName = string.Empty;

		public string NameId => $"{this.nameId} CMSHistoricalDatabaseWriter: {this.DatabaseName}";

		public string Error { get; private set; }

		public string DatabaseName { get; private set; }

		public event Action<string, IList<string>> DeletedEvent;

		public event Action<string, string> WrittenEvent;

		public CMSHistoricalDatabaseWriter(IFileTimeHelper fileTimeHelper, bool isCms, string nameId)
		{
			// A null helper is rejected at construction, since file names and ranges are computed
			// through it.
			PreconditionExtensions.Throws<NullReferenceException>( fileTimeHelper == null, "Must provider IFileTimeHelper (file name time helper)" );
			this.fileNameTimeHelper = fileTimeHelper;
			this.isCmsConnection = isCms;
			this.nameId = nameId;
		}

		public void Initialize(string databaseName)
		{
			lock (this._lock)
			{
				// Case-insensitive, so re-initializing with the same name in another case keeps
				// the current state; after CloseWriter the name is empty and any non-empty name
				// passes.
				if (string.Compare(this.DatabaseName, databaseName, true) != 0)
				{
					Log.It(LogAt.Info, "Initializing Database Writer (" + this.NameId + "): " + databaseName, () =>
					{
						// The map must be built before the fast trend range is closed, because
						// CloseOutFastTrendRange reads the current fast trend file from it to find
						// the last data time. DatabaseName still holds the old value here, so both
						// helpers are given the new name explicitly.
						this.SetupLastFileNameMap( databaseName );
						if ( !this.isCmsConnection )
						{
							this.CloseOutFastTrendRange( databaseName );
							// Arms UpdateFastTrendRange so the first fast trend write after this
							// opens a new range marker.
							this.doCreateOpenRangeFile = true;
						}

						this.DatabaseName = databaseName;
					});
				}
			}
		}

		public void CloseWriter()
		{
			lock (this._lock)
			{
				// Only the name, the folder and the map are reset; pending roll-over flags and the
				// open-range flag keep their values.
				this.DatabaseName = string.Empty;
				this.lastBaseFolderName = String.Empty;
				this.lastFileNameMap.Clear();
			}
		}

		public string GetCurrentFileName(CrashFileTypes fileType, string description)
		{
			string result = string.Empty;
			try
			{
				lock (this._lock)
				{
					// An empty description uses the Guid.Empty string key, the same key
					// GetLastFile and CheckCreateNextFile store under, so callers without a
					// description find the single file of that type.
					if (this.lastFileNameMap.TryGetValue(fileType, out var fileData))
						if (fileData.TryGetValue( description.IsNullOrEmpty() ? Guid.Empty.ToString() : description, out var lastFile ))
							result = lastFile.FileName;
				}
			}
			catch (Exception ex)
			{
				ex.Log(this.DatabaseName + " (" + this.NameId + "): Failed to get current file name: " + fileType.ToString() + " description: " + description);
			}
			// Empty when the type or key is unknown or the lookup threw.
			return result;
		}

		public void WriteInformation(Stream infoStream, string infoName)
		{
			lock (this._lock)
			{
				// Nothing is written without a stream or a bound database; the file goes directly
				// into the base folder under the given name.
				if ( infoStream.IsNotNull() && this.DatabaseName.IsNotNullOrEmpty() )
					CMSDatabaseReaderWriter.WriteFile(Path.Combine(CMSHistoricalDatabaseReader.GetBaseFolder(this.DatabaseName), infoName), FileInterpretationType.Stream, infoStream, (f) => this.Written(this.DatabaseName, f));
			}
		}

		public bool SaveFile(string fileName)
		{
			return false;
		}

		private void UnlockFiles(IList<FileInfo> filesToBeDeleted)
		{
				// Raises the deleted notification for the whole list at once, before any of the
				// files are removed.
				this.Deleted( DatabaseName, filesToBeDeleted.ToList().ConvertAll( fi => fi.FullName ) );
		}

		private void ClearFolder(string folderName)
		{
			// Removes a folder tree: files are reported and deleted, subfolders are cleared
			// recursively, then the emptied folder is deleted. Any IOException in an attempt, such
			// as the final non-recursive delete finding the folder not yet empty, causes a retry
			// after one second, up to five attempts in all.
			if (!Directory.Exists(folderName))
				return;
			bool retryNeeded;
			int count = 0;
			int maxCount = 5;
			do
			{
				retryNeeded = false;
				++count;
				try
				{
					Log.AtInfo(this.DatabaseName + " (" + this.NameId + ")::Clearing folder: " + folderName + " attempt: " + count.ToString());
					DirectoryInfo directory = new DirectoryInfo(folderName);
					// The ordered query is deferred, so each use below, including the count in the
					// final log line, lists the directory again.
					IOrderedEnumerable<FileInfo> files = directory.EnumerateFiles().OrderBy(fInfo => fInfo.Name);
					FileInfo firstFile = files.FirstOrDefault();
					try
					{
						this.UnlockFiles(files.ToList());
						if (firstFile.IsNotNull())
						{
							IList<string> folderNameList = new List<string>();
							// The first file's name gives the start of the stored time range and
							// its folder parts; only fast trend folders have range markers to
							// trim.
							Tuple<IFileTimeId, IFileTimeId> fileTimeRange = MediaBase.GetCrashFileEntryParts(firstFile.Name, folderNameList);
							if (folderNameList.Contains(MediaBase.FastTrendFolder))
							{
								string extension = MediaBase.GetFileTypeExtension(CrashFileTypes.FastTrend);
								LastFileMetadata lastDataFile = CMSHistoricalDatabaseWriter.GetLastFile(folderName, CrashFileTypes.FastTrend, extension, this._lock);
								if (lastDataFile.IsNotNull())
								{
									IFileTimeId endFileTimeId = this.fileNameTimeHelper.GetFileTime(lastDataFile.DataEndTime);
									// The range to remove runs from the first file's start id to
									// the file id of the last readable data in the folder, so
									// range markers covering the deleted data are cut back.
									Tuple<IFileTimeId, IFileTimeId> totalRange = Tuple.Create(fileTimeRange.Item1, endFileTimeId);
									Log.It(this.DatabaseName + " (" + this.NameId + ")::Removing fast trend range: " + this.fileNameTimeHelper.GetMinTimeForInterval(totalRange.Item1).ToString() + " to " + this.fileNameTimeHelper.GetMaxTimeForInterval(totalRange.Item2).ToString(), () => this.RemoveFastTrendRange(totalRange));
								}
							}
						}

						foreach (FileInfo fileInfo in files)
							this.Delete(fileInfo.FullName);
					}
					catch (Exception ex)
					{
						// A failure while reporting, trimming or deleting files is logged, and
						// clearing the subfolders and the folder still goes ahead.
						ex.Log(this.DatabaseName + " (" + this.NameId + "):Failed to update fast trend range -- continue to delete files...");
					}
					foreach (DirectoryInfo directoryInfo in directory.EnumerateDirectories())
						this.ClearFolder(directoryInfo.FullName);
					// Non-recursive, so it throws IOException while anything is left, which sends
					// the loop into another attempt.
					Log.It(LogAt.Info, this.DatabaseName + "(" + this.NameId + ")::Deleting folder: " + folderName + " containing: " + files.Count().ToString() + " files", () => Directory.Delete(folderName, false));
				}
				catch (IOException ex)
				{
					retryNeeded = true;
					ex.Log(this.DatabaseName + " (" + this.NameId + "):Failed to clear folder: " + folderName + ".  Retry " + count.ToString() + " of " + maxCount.ToString());
					System.Threading.Thread.Sleep( 1000 );
				}
			} while (retryNeeded && count < maxCount);
			// After the last failed attempt, one more delete is tried outside the retry handling.
			if (retryNeeded)
				Log.It(LogAt.Info, this.DatabaseName + "(" + this.NameId + ")::Deleting folder: " + folderName, () => Directory.Delete(folderName, false));
		}

		/// <summary>
		/// The || stops at the first format that deletes anything, so XC data is only pruned once
		/// no old SD format folders are left. Inside each, needDeleteMore is asked again between
		/// steps so deletion stops once the caller says enough was removed. Returns false when an
		/// exception is caught.
		/// </summary>
		public bool DeleteOldestData(Func<bool> needDeleteMore)
		{
			bool result = false;
			try
			{
				string baseFolder = CMSHistoricalDatabaseReader.GetBaseFolder(this.DatabaseName);
				result = DeleteOldestOldSdFormatData( baseFolder, needDeleteMore ) || DeleteOldestXcFormatData( baseFolder, needDeleteMore );
			}
			catch (Exception ex)
			{
				ex.Log(this.DatabaseName + " (" + this.NameId + "):Failed to delete oldest data: " + this.DatabaseName);
			}
			return result;
		}

		/// <summary>
		/// This method deletes the oldest directory of data.
		/// </summary>
		private bool DeleteOldestXcFormatData(string baseFolder, Func<bool> needDeleteMore)
		{
			// Find the oldest file
			string ftFolder = Path.Combine( baseFolder, MediaBase.FastTrendFolder );
			// Holds the caller's latest answer; the waveform, event and final folder stages run
			// only while it stays true.
			bool wasDeleteDone = needDeleteMore();
			if ( !Directory.Exists( ftFolder ) )
				return false;
			// Folders are named as two numbers split by the parts separator, so the first name in
			// order is the oldest fast trend folder.
			string oldestDirPath = ( from dirName in Directory.EnumerateDirectories( ftFolder ) orderby dirName ascending select dirName ).FirstOrDefault();
			if ( oldestDirPath.IsNullOrEmpty() )
				oldestDirPath = "99999_99999";
			string oldestDirName = Path.GetFileNameWithoutExtension( oldestDirPath );
			Log.AtInfo( $"{this.DatabaseName} ({this.NameId})::Deleting XC Data Folder: {oldestDirPath}" );
			// Handle references first so the FT and waveform FT are removed before CMD has a chance to request them.
			// If this happens in reverse, then CMD may have sent the data request before we remove it
			string refFolder = Path.Combine( baseFolder, MediaBase.ReferenceFolder );
			// We need to find all the references in the oldest directory, and remove ones that have data older than the oldest directory!
			if ( Directory.Exists( refFolder ) )
			{
				// Only a name of exactly two numeric parts yields a cut-off time; otherwise the
				// conversion throws, and the reference step is logged and skipped.
				string[] folderParts = oldestDirName.Split( MediaBase.FilePartsSeparator[ 0 ] );
				if ( folderParts.Length == 2 )
				{
					try
					{
						int fileBaseTime = Convert.ToInt32( folderParts[ 0 ] );
						int fileIntervalTime = Convert.ToInt32( folderParts[ 1 ] );
						IFileTimeId oldestDirTime = CrashFileTimeId.Create( fileBaseTime, fileIntervalTime );
						// Reference records timed before the first instant of the oldest folder's
						// interval are out of range and dropped.
						DateTime earliestAllowableDataTime = this.fileNameTimeHelper.GetMinTimeForInterval( oldestDirTime );
						// Reference files are read newest name first, with the extension matched
						// without regard to case.
						IOrderedEnumerable<string> refFiles = from fileName
								in Directory.EnumerateFiles( refFolder )
							where String.Compare( Path.GetExtension( fileName ), "." + MediaBase.ReferenceFileExtension, true ) == 0
							orderby fileName descending
							select fileName;
						bool anyRemoved = false;
						IList<Record> refRecords = new List<Record>();
						foreach ( string fileName in refFiles )
						{
							foreach ( IList<Record> recs in CMSDatabaseReaderWriter.GetFileRecords( fileName, new List<Guid>(), DateTime.MinValue, DateTime.MaxValue, false ) )
							{
								foreach ( Record rec in recs )
								{
									// Example: with the cut-off at the start of the oldest
									// folder's interval, a record timed one second earlier sets
									// anyRemoved, and one timed at or after the cut-off is kept
									// for rewriting.
									if ( ((IRecordTime)rec).GetRecordTime( false ) < earliestAllowableDataTime )
										anyRemoved = true;
									else
										refRecords.Add( rec );
								}
							}
						}
						// Delete the old folder
						if ( anyRemoved )
						{
							// The whole reference folder is removed and only the kept records are
							// written back. Nothing changes when every record is still in range.
							this.ClearFolder( refFolder );
							wasDeleteDone = needDeleteMore();
							// Write the reference file with the data (if any) that is newer than the deleted data
							if ( refRecords.Any() )
								this.WriteData( this.DatabaseName, CrashFileTypes.Reference, refRecords, DateTime.MinValue, DateTime.MaxValue, string.Empty );
						}
					}
					catch ( Exception ex )
					{
						ex.Log( $"{this.DatabaseName} ({this.NameId})::Not a data directory: {oldestDirName}" );
					}
				}
			}
			// Delete all of the old SINGLE waveform files!
			string waveformFolder = Path.Combine( baseFolder, MediaBase.WaveformFolder );
			bool anyDeleted = false;
			// Now go through all other waveform folders
			if ( Directory.Exists( waveformFolder ) )
			{
				// Each waveform folder holds dated data folders named like the fast trend folders.
				// Folders sorting before the oldest fast trend folder are cleared without asking
				// the caller. The folder with the same name is cleared, and then the caller is
				// asked again. Example: with the oldest named 0120_0003, folders 0119_0007 and
				// 0120_0003 are cleared and 0121_0000 stays.
				foreach ( string wfDir in Directory.EnumerateDirectories( waveformFolder ).ToList() )
				{
					if ( !wasDeleteDone )
						break;

					List<string> dirsToDelete = Directory.EnumerateDirectories( wfDir ).Where( dirName => Path.GetFileNameWithoutExtension( dirName ).CompareTo( oldestDirName ) < 0 ).ToList();
					string matchingDir = Directory.EnumerateDirectories( wfDir ).FirstOrDefault( dirName => String.Compare( Path.GetFileNameWithoutExtension( dirName ), oldestDirName ) == 0 );
					foreach ( string dirToDelete in dirsToDelete )
					{
						this.ClearFolder( dirToDelete );
						anyDeleted = true;
					}
					if ( matchingDir.IsNotNullOrEmpty() )
					{
						this.ClearFolder( matchingDir );
						wasDeleteDone = needDeleteMore();
						anyDeleted = true;
					}
				}
			}

			string eventFolder = Path.Combine( baseFolder, MediaBase.EventFolder );
			if (Directory.Exists(eventFolder))
			{
				// Find the oldest and remove each of the folders
				foreach (CommunicationDevice.Resource cmsEventType in CmsEventTypes)
				{
					if (!wasDeleteDone)
						break;
					
					var cmsEventTypeFolder = Path.Combine(eventFolder,cmsEventType.ToString());
					if (!Directory.Exists(cmsEventTypeFolder))
						continue;

					List<string> dirsToDelete = Directory.EnumerateDirectories(cmsEventTypeFolder).ToList()
						.Where( dirName => Path.GetFileNameWithoutExtension( dirName ).CompareTo( oldestDirName ) < 0 ).ToList();
					string matchingDir = Directory.EnumerateDirectories( cmsEventTypeFolder )
						.FirstOrDefault( dirName => String.Compare( Path.GetFileNameWithoutExtension( dirName ), oldestDirName ) == 0 );
					foreach ( string dirToDelete in dirsToDelete )
					{
						this.ClearFolder( dirToDelete );
						anyDeleted = true;
					}
					if ( matchingDir.IsNotNullOrEmpty() )
					{
						this.ClearFolder( matchingDir );
						wasDeleteDone = needDeleteMore();
						anyDeleted = true;
					}
				}
			}

			// The oldest fast trend folder itself goes last, after the waveform and event folders
			// with the same or older names.
			if (wasDeleteDone)
			{
				this.ClearFolder(oldestDirPath);
				anyDeleted = true;
			}

			// True when any folder was cleared, which ends the search in DeleteOldestData.
			return anyDeleted;
		}

		/// <summary>
		/// This method deletes the SD format data.
		/// </summary>
		private bool DeleteOldestOldSdFormatData(string baseFolder, Func<bool> needDeleteMore)
		{
			// If the database directory no longer exists, or no folders on it, we can not delete anything
			if ( !Directory.Exists( baseFolder ) )
				return false;
			
			// Candidate folders sit directly under the base folder and are named as two integers
			// split by the parts separator; other names are logged and ignored. The lowest name is
			// taken as the oldest, and each of the two deletions asks the caller first.
			string oldestDirectory = Directory.EnumerateDirectories( baseFolder, "*.*", SearchOption.TopDirectoryOnly )
				.Where( dirName =>
				{
					bool isDataDirectory = false;
					string[] folderParts = new DirectoryInfo( dirName ).Name.Split( MediaBase.FilePartsSeparator[ 0 ] );
					if ( folderParts.Length == 2 )
					{
						try
						{
							Convert.ToInt32( folderParts[ 0 ] );
							Convert.ToInt32( folderParts[ 1 ] );
							isDataDirectory = true;
						}
						catch ( Exception ex )
						{
							ex.Log( $"{this.DatabaseName} ({this.NameId}):Not a data directory: {dirName}" );
						}
					}
					return isDataDirectory;
				} )
				.OrderBy( dirName => dirName )
				.FirstOrDefault();
			bool anyDeleted = false;
			if ( oldestDirectory.IsNotNullOrEmpty() && needDeleteMore() )
			{
				Log.AtInfo( $"{this.DatabaseName} ({this.NameId})::Deleting SD Format folder: {oldestDirectory}" );
				this.ClearFolder( oldestDirectory );
				anyDeleted = true;
			}
			// The dev format fast trend waveform folder is removed as a whole, not oldest-first.
			string devFormatFolder = Path.Combine( baseFolder, MediaBase.FastTrendWaveformFolder );
			if ( Directory.Exists( devFormatFolder ) && needDeleteMore() )
			{
				Log.AtInfo( $"{this.DatabaseName} ({this.NameId})::Deleting Dev Format folder: {devFormatFolder}" );
				this.ClearFolder( devFormatFolder );
				anyDeleted = true;
			}
			return anyDeleted;
		}

		private void DeleteInner(string fileName, string dbName)
		{
			// Locks on the interned lower-case path, so other code here that locks the same path
			// string (reading a file's start, stamping file times) waits for the delete. The
			// deleted notification goes out only when the file was there.
			lock ( string.Intern( fileName.ToLower() ) )
			{
				if ( File.Exists( fileName ) )
				{
					new FileInfo( fileName ).Delete();
					Log.AtInfo( dbName + " (" + this.NameId + ")::Deleting file: " + fileName + " Still exists: " + File.Exists( fileName ).ToString() );
					this.Deleted( dbName, new List<string> { fileName } );
				}
			}
		}

		public void Delete(string fileName)
		{
			try
			{
				// Errors are logged, not thrown, so callers looping over many files carry on.
				this.DeleteInner( fileName, this.DatabaseName );
			}
			catch ( Exception ex )
			{
				ex.Log( this.DatabaseName + " (" + this.NameId + "): Failed to Delete" );
			}
		}

		public void Start()
		{
		}

		/// <summary>
		/// Rebuilds the current-file map from disk when the base folder changes. For each type it
		/// takes the newest dated folder or file by name and records the newest file in it that has
		/// a readable data range. Waveform entries need the waveform ids from the rack
		/// configuration file, so that file is read first. The shared lock is re-entrant, so the
		/// nested locks below do not block the thread that already holds it.
		/// </summary>
		private void SetupLastFileNameMap(string newDB)
		{
			try
			{
				string baseFolder = CMSHistoricalDatabaseReader.GetBaseFolder( newDB );
				string dbFileName = Path.GetFileNameWithoutExtension( newDB );
				lock ( this._lock )
				{
					Log.AtInfo( newDB + " (" + this.NameId + ")::" + dbFileName + "::Setting up last known file list: " + baseFolder );
					if ( string.Compare( baseFolder, this.lastBaseFolderName, true ) != 0 )
					{
						this.lastBaseFolderName = baseFolder;
						this.lastFileNameMap.Clear();
						if ( Directory.Exists( baseFolder ) )
						{
							IList<Record> configRecords = new List<Record>();
							string configFolder = Path.Combine( baseFolder, MediaBase.ConfigFolderIndicator );
							string refFolder = Path.Combine( baseFolder, MediaBase.ReferenceFolder );
							string eventFolder = Path.Combine( baseFolder, MediaBase.EventFolder );
							string waveformFolder = Path.Combine( baseFolder, MediaBase.WaveformFolder );
							string ftFolder = Path.Combine( baseFolder, MediaBase.FastTrendFolder );
							if ( Directory.Exists( configFolder ) )
							{
								string configFileName = GetConfigFileName( baseFolder );
								lock ( this._lock )
								{
									if ( File.Exists( configFileName ) )
										configRecords = CMSDatabaseReaderWriter.GetFileRecords( configFileName, new List<Guid>(), DateTime.MinValue, DateTime.MaxValue, false ).FirstOrDefault().ToList();
								}
							}

							if ( Directory.Exists( ftFolder ) )
							{
								// Fast trend data uses the Guid.Empty string key, the same key
								// GetLastFile uses for an empty description.
								string lastFtFolder = Directory.EnumerateDirectories( ftFolder, "*.*", SearchOption.TopDirectoryOnly ).OrderByDescending( dirName => dirName ).FirstOrDefault();
								Log.AtInfo( newDB + " (" + this.NameId + ")::" + dbFileName + "::Looking for last FT data files in folder: " + lastFtFolder );
								lock ( this._lock )
								{
									if ( lastFtFolder.IsNotNullOrEmpty() && Directory.Exists( lastFtFolder ) )
									{
										this.lastFileNameMap[ CrashFileTypes.FastTrend ] = new Dictionary<string, LastFileMetadata>();
										this.PopulateLastFileMap( this.lastFileNameMap[ CrashFileTypes.FastTrend ], lastFtFolder, new List<CrashFileTypes> { CrashFileTypes.FastTrend }, Guid.Empty.ToString() );
									}
								}
							}

							if ( Directory.Exists( waveformFolder ) )
							{
								Log.AtInfo( newDB + " (" + this.NameId + ")::" + dbFileName + "::Looking for last Wf data files in folder: " + waveformFolder );
								if ( waveformFolder.IsNotNullOrEmpty() && Directory.Exists( waveformFolder ) )
									this.PopulateLastWaveformMap( waveformFolder, configRecords, new List<CrashFileTypes> { CrashFileTypes.Waveform, CrashFileTypes.WaveformFastTrend } );
							}

							if ( Directory.Exists( eventFolder ) )
							{
								// One event map holds an entry per resource, keyed by the resource
								// name.
								this.lastFileNameMap[ CrashFileTypes.Event ] = new Dictionary<string, LastFileMetadata>();
								foreach ( CommunicationDevice.Resource cmsEventType in CmsEventTypes )
								{
									string cmsEventTypeFolder = Path.Combine( eventFolder, cmsEventType.ToString() );
									if ( Directory.Exists( cmsEventTypeFolder ) )
									{
										string lastEventFolder = Directory.EnumerateDirectories( cmsEventTypeFolder, "*.*", SearchOption.TopDirectoryOnly ).OrderByDescending( dirName => dirName ).FirstOrDefault();
										Log.AtInfo( newDB + " (" + this.NameId + ")::" + dbFileName + "::Looking for last " + cmsEventType.ToString() + " event files in folder: " + cmsEventTypeFolder );
										lock ( this._lock )
										{
											if ( lastEventFolder.IsNotNullOrEmpty() && Directory.Exists( lastEventFolder ) )
												this.PopulateLastFileMap( this.lastFileNameMap[ CrashFileTypes.Event ], lastEventFolder, new List<CrashFileTypes> { CrashFileTypes.Event }, cmsEventType.ToString() );
										}
									}
								}
							}

							if ( Directory.Exists( refFolder ) )
							{
								// The newest reference file by name becomes the current one; only
								// its name is stored, and its times are left unset.
								string lastRefFile = Directory.EnumerateFiles( refFolder )
									.Where( fileName => string.Compare( Path.GetExtension( fileName ), "." + MediaBase.ReferenceFileExtension ) == 0 )
									.OrderByDescending( fileName => fileName )
									.FirstOrDefault();
								if ( lastRefFile.IsNotNullOrEmpty() && File.Exists( lastRefFile ) )
									this.lastFileNameMap[ CrashFileTypes.Reference ] = new Dictionary<string, LastFileMetadata>
									{
										{ Guid.Empty.ToString(), new LastFileMetadata { FileName = lastRefFile } }
									};
							}

							// Logs each key with its file and end time, showing the state the
							// writer starts from.
							foreach ( KeyValuePair<CrashFileTypes, IDictionary<string, LastFileMetadata>> fileTypeEntry in this.lastFileNameMap )
							{
								CrashFileTypes fileType = fileTypeEntry.Key;
								foreach ( KeyValuePair<string, LastFileMetadata> lastFileEntry in fileTypeEntry.Value )
									Log.AtInfo( newDB + " (" + this.NameId + ")::" + dbFileName + "::Setting up last known file for:" + $" {fileType} key: {lastFileEntry.Key} file: {lastFileEntry.Value.FileName} time:" + $" {lastFileEntry.Value.DataEndTime}" );
							}
						}
					}
				}
			}
			catch ( Exception ex )
			{
				ex.Log( newDB + " (" + this.NameId + "): Failed to set up last file name map" );
			}
		}

		/// <summary>
		/// Stores, under one key, the newest readable file in the folder for each listed type; with
		/// several types, a later type overwrites an earlier type's entry.
		/// </summary>
		private void PopulateLastFileMap(IDictionary<string, LastFileMetadata> map, string directoryToSearch, IList<CrashFileTypes> fileTypes, string idDescription)
		{
			foreach ( CrashFileTypes fileType in fileTypes )
			{
				if ( Directory.Exists( directoryToSearch ) )
				{
					string extension = MediaBase.GetFileTypeExtension( fileType );
					LastFileMetadata lastFile = GetLastFile( directoryToSearch, fileType, extension, this._lock );
					if ( lastFile.IsNotNull() )
						map[ idDescription ] = lastFile;
				}
			}
		}

		/// <summary>
		/// Returns the start time of the first file in name order whose start can be read (a start
		/// of DateTime.MaxValue counts as unreadable), or DateTime.MinValue when there is none. The
		/// pattern matches the type's folder name anywhere in the file name.
		/// </summary>
		public static DateTime GetDataStart(string directoryToSearch, CrashFileTypes fileType, string extension)
		{
			DateTime result = DateTime.MinValue;
			string searchPattern = "*" + MediaBase.GetFileTypeFolder( fileType ) + "*." + extension;
			if ( Directory.Exists( directoryToSearch ) )
			{
				foreach ( string file in Directory.EnumerateFiles( directoryToSearch, searchPattern ).OrderBy( fileName => fileName ) )
				{
					lock ( string.Intern( file.ToLower() ) )
					{
						if ( File.Exists( file ) )
						{
							DateTime fileStart = CMSDatabaseReaderWriter.GetStartOfFile( file );
							if ( fileStart != DateTime.MaxValue )
							{
								result = fileStart;
								break;
							}
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Walks matching files newest name first (oldest first when getLast is false) and returns
		/// the first whose data range has a real end; files without one are logged and skipped.
		/// Returns null when no file qualifies. The caller's lock is held only around each range
		/// read.
		/// </summary>
		private static LastFileMetadata GetLastFile(string directoryToSearch, CrashFileTypes fileType, string extension, object _lock, bool getLast = true)
		{
			LastFileMetadata result = null;
			string searchPattern = "*" + MediaBase.GetFileTypeFolder( fileType ) + "*." + extension;
			IOrderedEnumerable<string> files;
			if ( getLast )
				files = Directory.EnumerateFiles( directoryToSearch, searchPattern ).OrderByDescending( fileName => fileName );
			else
				files = Directory.EnumerateFiles( directoryToSearch, searchPattern ).OrderBy( fileName => fileName );
			foreach ( string file in files )
			{
				Range<DateTime> dataRange = null;
				lock ( _lock )
				{
					if ( File.Exists( file ) )
						dataRange = CMSDatabaseReaderWriter.GetDataRangeOfFile( file );
				}
				if ( dataRange != null && dataRange.End != DateTime.MinValue )
				{
					result = new LastFileMetadata( file, dataRange.Start, dataRange.End );
					break;
				}
				Log.AtError( "GLF::Failed to get last data: " + file );
			}
			return result;
		}

		/// <summary>
		/// For each waveform in the configuration, the id's data folders are searched newest first
		/// until one holds a readable file of every listed type. In that folder both entries are
		/// given the waveform fast trend file's range, so the two files start from the same times.
		/// A folder holding only one type still writes its entry, which a folder further on can
		/// replace.
		/// </summary>
		private void PopulateLastWaveformMap(string directoryToSearch, IList<Record> configRecords, IList<CrashFileTypes> fileTypes)
		{
			foreach ( CrashFileTypes fileType in fileTypes )
				this.lastFileNameMap[ fileType ] = new Dictionary<string, LastFileMetadata>();
			foreach ( Record waveform in configRecords.Where( rec => rec is Waveform ) )
			{
				string waveformId = waveform.Id.ToString();
				string waveformFolder = Path.Combine( directoryToSearch, waveformId );
				if ( !Directory.Exists( waveformFolder ) )
					continue;
				foreach ( string dataFolder in Directory.EnumerateDirectories( waveformFolder, "*.*", SearchOption.TopDirectoryOnly ).OrderByDescending( dirName => dirName ) )
				{
					if ( !Directory.Exists( dataFolder ) )
						continue;
					int foundCount = 0;
					Range<DateTime> fastTrendRange = null;
					foreach ( CrashFileTypes fileType in fileTypes )
					{
						string extension = MediaBase.GetFileTypeExtension( fileType );
						LastFileMetadata lastFile = GetLastFile( dataFolder, fileType, extension, this._lock );
						if ( lastFile.IsNotNull() && lastFile.DataEndTime != DateTime.MinValue )
						{
							++foundCount;
							this.lastFileNameMap[ fileType ][ waveformId ] = lastFile;
							if ( fileType == CrashFileTypes.WaveformFastTrend )
								fastTrendRange = new Range<DateTime>( lastFile.DataStartTime, lastFile.DataEndTime );
						}
					}
					if ( foundCount == fileTypes.Count )
					{
						foreach ( CrashFileTypes fileType in fileTypes )
						{
							if ( fastTrendRange != null )
							{
								this.lastFileNameMap[ fileType ][ waveformId ].DataStartTime = fastTrendRange.Start;
								this.lastFileNameMap[ fileType ][ waveformId ].DataEndTime = fastTrendRange.End;
							}
						}
						break;
					}
				}
			}
		}

		/// <summary>
		/// Times must be UTC. The CMS configuration (asset attributes) is merged and stamped on
		/// every call. The rack configuration, module information and service log are written only
		/// when the records did not come from CMS. Returns the rack configuration path, or an empty
		/// string when nothing rack-side was written or no database is bound.
		/// </summary>
		public string WriteConfiguration(IList<Record> configRecords, DateTime timestamp, bool fromCms)
		{
			PreconditionExtensions.Throws<ArgumentException>( timestamp.Kind != DateTimeKind.Utc, "WriteConfiguration time must be UTC" );
			string result = string.Empty;
			lock ( this._lock )
			{
				if ( this.DatabaseName.IsNullOrEmpty() )
					return result;
				string baseFolder = CMSHistoricalDatabaseReader.GetBaseFolder( this.DatabaseName );
				string configFileName = GetConfigFileName( baseFolder );
				string cmsConfigFileName = GetCmsConfigFileName( baseFolder );
				string moduleInfoFileName = GetModuleInformationFileName( baseFolder );
				if ( !Directory.Exists( Path.GetDirectoryName( cmsConfigFileName ) ) )
					Directory.CreateDirectory( Path.GetDirectoryName( cmsConfigFileName ) );
				// Also locked on the path string, so code elsewhere that locks this file's path
				// waits for the merge.
				lock ( string.Intern( cmsConfigFileName.ToLower() ) )
				{
					this.UpdateCmsConfig( configRecords, cmsConfigFileName, fromCms );
					UpdateFileTime( cmsConfigFileName, timestamp );
				}
				if ( !fromCms )
				{
					// Rack records are everything but asset attributes; their asset ids are first
					// matched against the stored rack configuration.
					List<Record> rackRecords = configRecords.Where( x => !IsCmsRecordType( x ) ).ToList();
					IList<Record> reconciledRecords = this.ReconcileRackRecords( rackRecords, configFileName );
					// Module information goes to its own file and the rest to the rack
					// configuration file; both get the configuration timestamp as their file
					// times.
					IList<Record> rackConfigRecords = reconciledRecords.Where( rec => !( rec is ModuleInformation ) ).ToList();
					IList<Record> moduleInfoRecords = reconciledRecords.Where( rec => rec is ModuleInformation ).ToList();
					CMSDatabaseReaderWriter.WriteFile( configFileName, FileInterpretationType.RecordSet, rackConfigRecords, f => this.Written( this.DatabaseName, f ) );
					UpdateFileTime( configFileName, timestamp );
					CMSDatabaseReaderWriter.WriteFile( moduleInfoFileName, FileInterpretationType.RecordSet, moduleInfoRecords, f => this.Written( this.DatabaseName, f ) );
					UpdateFileTime( moduleInfoFileName, timestamp );
					// The service log is built from the unsplit rack records, so it sees module
					// and system records alike.
					WriteServiceInformationFile( baseFolder, rackRecords );
					result = configFileName;
				}
			}
			return result;
		}

		/// <summary>
		/// Rewrites a plain-text log in a Services subfolder of the configuration folder: modules
		/// in number order, then system records, then details of the host. Failures are only
		/// logged, and no written notification is raised for this file.
		/// </summary>
		private static void WriteServiceInformationFile(string baseFolder, IList<Record> rackRecords)
		{
			try
			{
				string servicesFolder = Path.Combine( baseFolder, MediaBase.ConfigFolderIndicator, "Services" );
				string serviceInfoFile = Path.Combine( servicesFolder, "ServiceInformation.log" );
				if ( !Directory.Exists( servicesFolder ) )
					Directory.CreateDirectory( servicesFolder );
				using ( StreamWriter writer = File.CreateText( serviceInfoFile ) )
				{
					foreach ( ModuleInformation moduleInfo in rackRecords.OfType<ModuleInformation>().OrderBy( mi => mi.Number ) )
					{
						writer.WriteLine( "Module Number: " + moduleInfo.NumberUI.ToString() );
						writer.WriteLine( "   Id: " + moduleInfo.Id.ToString() );
						writer.WriteLine( "   TypeId: " + moduleInfo.TypeId.ToString() );
						writer.WriteLine( "   Firmware Revision: " + moduleInfo.FirmwareRevision );
						writer.WriteLine( "   IFS Order Options: " + moduleInfo.IFSOrderOptions );
						writer.WriteLine( "   Serial Number: " + moduleInfo.SerialNumber );
						writer.WriteLine( "   Firmware Part Number: " + moduleInfo.FirmwarePartNumber );
						writer.WriteLine( "   Sales Order: " + moduleInfo.SalesOrder );
						writer.WriteLine( "   HD License: " + moduleInfo.CmsHDLicense.ToString() );
						writer.WriteLine( "   CMS License: " + moduleInfo.CmsLicense.ToString() );
						writer.WriteLine( "   SD License: " + moduleInfo.CmsSDLicense.ToString() );
						writer.WriteLine( "   HD Size (GB): " + moduleInfo.HardDriveSizeGBytes.ToString() );
						writer.WriteLine( "   Hardware Revision: " + moduleInfo.HardwareRevision );
						writer.WriteLine( "   OS Revision: " + moduleInfo.OSRevision );
					}
					writer.WriteLine( "" );
					foreach ( SystemRecord systemRecord in rackRecords.OfType<SystemRecord>() )
					{
						writer.WriteLine( "System Record: " + systemRecord.Id.ToString() );
						writer.WriteLine( "   Module Id: " + systemRecord.ModuleId.ToString() );
						writer.WriteLine( "   Is HD Enabled: " + systemRecord.IsHDEnabled.ToString() );
						writer.WriteLine( "   Is NTP Enabled: " + systemRecord.IsNtpEnabled.ToString() );
						writer.WriteLine( "   Is Primary: " + systemRecord.IsPrimary.ToString() );
						writer.WriteLine( "   Is SD Enabled: " + systemRecord.IsSDEnabled.ToString() );
						writer.WriteLine( "   NTP IP Address: " + systemRecord.NtpIpAddress );
						writer.WriteLine( "   Rack Name: " + systemRecord.RackName );
						writer.WriteLine( "   Rack Time Source: " + systemRecord.RackTimeSource.ToString() );
						writer.WriteLine( "   Remote Config Enabled: " + systemRecord.RemoteConfigEnabled.ToString() );
						writer.WriteLine( "   Serial Enabled: " + systemRecord.SerialEnabled.ToString() );
						writer.WriteLine( "   Simulator Enabled: " + systemRecord.SimulatorEnabled.ToString() );
						writer.WriteLine( "   Time Zone (Rack): " + systemRecord.TimeZoneId );
					}
					writer.WriteLine( "" );
					writer.WriteLine( "Time Zone (Adapter): " + TimeZoneInfo.Local.DisplayName );
					writer.WriteLine( "Time: " + DateTime.Now.ToString() );
					writer.WriteLine( "User: " + Environment.UserName );
					writer.WriteLine( "Domain User Name: " + Environment.UserDomainName );
					writer.WriteLine( "Computer Name: " + Environment.MachineName );
					writer.WriteLine( "OS version: " + Environment.OSVersion?.ToString() );
					writer.WriteLine( "Processor count: " + Environment.ProcessorCount.ToString() );
					writer.WriteLine( "Version: " + Environment.Version?.ToString() );
				}
			}
			catch ( Exception ex )
			{
				ex.Log( "Failed to write service information file" );
			}
		}

		/// <summary>
		/// These three helpers build fixed configuration paths under the base folder; the CMS file
		/// sits one folder deeper than the rack and module information files.
		/// </summary>
		public static string GetCmsConfigFileName(string baseFolder)
		{
			return Path.Combine( baseFolder, MediaBase.ConfigFolderIndicator, MediaBase.CMSConfigFolderIndicator, MediaBase.ConfigFileIndicator + MediaBase.CMSConfigFileIndicator + MediaBase.FileExtensionSeparator + MediaBase.CrashConfigFileExtension );
		}

		private static string GetModuleInformationFileName(string baseFolder)
		{
			return Path.Combine( baseFolder, MediaBase.ConfigFolderIndicator, MediaBase.ConfigFileIndicator + MediaBase.ModuleInfoFileIndicator + MediaBase.FileExtensionSeparator + MediaBase.CrashConfigFileExtension );
		}

		public static string GetConfigFileName(string baseFolder)
		{
			return Path.Combine( baseFolder, MediaBase.ConfigFolderIndicator, MediaBase.ConfigFileIndicator + MediaBase.RackConfigFileIndicator + MediaBase.FileExtensionSeparator + MediaBase.CrashConfigFileExtension );
		}

		/// <summary>
		/// Only asset attributes count as CMS records for configuration writes; the XC variant
		/// below also counts locations.
		/// </summary>
		public static bool IsCmsRecordType(Record rec)
		{
			return rec is AssetAttribute;
		}

		public static bool IsCmsRecordTypeForXc(Record rec)
		{
			return rec is Location || rec is AssetAttribute;
		}

		/// <summary>
		/// Root, bearing and diagram locations are the ones matched by name and path in
		/// ReconcileRackRecords when no CMS-bound relationships are stored.
		/// </summary>
		public static bool IsCmsLocationType(Location loc)
		{
			return loc.AssetType == NormevexAFElementType.Root || loc.AssetType == NormevexAFElementType.Bearing || loc.AssetType == NormevexAFElementType.Diagram;
		}

		/// <summary>
		/// The same bearing: the same name over the same pair of channels.
		/// </summary>
		private static bool IsMatchingBearing(Bearing bearing, Bearing other)
		{
			return bearing.Name == other.Name && bearing.FirstChannelId == other.FirstChannelId && bearing.SecondChannelId == other.SecondChannelId;
		}

		/// <summary>
		/// The same attribute: the same key on the same asset.
		/// </summary>
		private static bool IsMatchingAttribute(AssetAttribute attribute, AssetAttribute other)
		{
			return attribute.ParentId == other.ParentId && attribute.Key == other.Key;
		}

		/// <summary>
		/// Matches incoming locations to stored ones and passes the list, the incoming asset id and
		/// the stored asset id to Record.ReassignId. When the stored file has CMS-bound
		/// relationships, only their child locations are matched: bearings by name and channel
		/// pair, the root by type alone, others by type and name-and-path. Without such
		/// relationships, every stored root, bearing or diagram location is matched by type and
		/// name-and-path. When there is no stored file, the records pass through unchanged.
		/// </summary>
		private IList<Record> ReconcileRackRecords(IList<Record> configRecords, string mpsConfigFile)
		{
			IList<Record> result = configRecords;
			if ( !File.Exists( mpsConfigFile ) )
				return result;
			IList<Record> storedRecords = CMSDatabaseReaderWriter.GetConfigRecords( Path.GetDirectoryName( mpsConfigFile ), MediaBase.RackConfigFileIndicator );
			List<Relationship> cmsBoundRelationships = storedRecords.OfType<Relationship>().Where( x => x.TypeId == IsCmsBound ).ToList();
			if ( cmsBoundRelationships.Any() )
			{
				foreach ( Relationship relationship in cmsBoundRelationships )
				{
					Location storedLoc = storedRecords.OfType<Location>().FirstOrDefault( x => (Guid)x.AssetId == relationship.ChildId );
					if ( storedLoc == null )
						continue;
					Location matchingLoc = result.OfType<Location>().FirstOrDefault( x => x.AssetType == storedLoc.AssetType && x.NameAndPath == storedLoc.NameAndPath );
					if ( storedLoc.AssetType == NormevexAFElementType.Bearing )
					{
						Bearing storedRec = storedRecords.OfType<Bearing>().FirstOrDefault( x => x.Id == (Guid)storedLoc.AssetId );
						if ( storedRec.IsNotNull() )
						{
							Bearing matchingRec = result.OfType<Bearing>().FirstOrDefault( x => IsMatchingBearing( x, storedRec ) );
							// Example: a bearing location whose path changed but whose bearing
							// keeps the same name over the same two channels is still found,
							// through its Bearing record.
							if ( matchingRec != null )
								matchingLoc = result.OfType<Location>().FirstOrDefault( x => (Guid)x.AssetId == matchingRec.Id );
						}
					}
					else if ( storedLoc.AssetType == NormevexAFElementType.Root )
					{
						matchingLoc = result.OfType<Location>().FirstOrDefault( x => x.AssetType == storedLoc.AssetType );
					}
					if ( matchingLoc != null )
						Record.ReassignId( result, (Guid)matchingLoc.AssetId, (Guid)storedLoc.AssetId, true );
				}
			}
			else
			{
				foreach ( Location storedLoc in storedRecords.OfType<Location>().Where( x => IsCmsLocationType( x ) ).ToList() )
				{
					Location matchingLoc = result.OfType<Location>().FirstOrDefault( x => x.AssetType == storedLoc.AssetType && x.NameAndPath == storedLoc.NameAndPath );
					if ( matchingLoc != null )
						Record.ReassignId( result, (Guid)matchingLoc.AssetId, (Guid)storedLoc.AssetId, true );
				}
			}
			return result;
		}

		/// <summary>
		/// Incoming attributes are marked clean and then merged over the stored file, where a
		/// stored attribute with the same parent and key is replaced. Example: stored P1/Speed and
		/// P1/Load with incoming P1/Speed writes the new P1/Speed followed by the stored P1/Load.
		/// Stored records other than attributes are not carried into the merged file.
		/// </summary>
		private void UpdateCmsConfig(IList<Record> configRecords, string cmsConfigFile, bool fromCms)
		{
			List<Record> cmsRecords = configRecords.Where( rec => IsCmsRecordType( rec ) ).ToList();
			cmsRecords.Each( cmsRec =>
			{
				AssetAttribute attribute = cmsRec as AssetAttribute;
				if ( attribute != null )
					attribute.IsDirty = false;
			} );
			if ( !File.Exists( cmsConfigFile ) )
			{
				CMSDatabaseReaderWriter.WriteFile( cmsConfigFile, FileInterpretationType.RecordSet, cmsRecords, f => this.Written( this.DatabaseName, f ) );
				return;
			}
			IList<Record> mergedRecords = new List<Record>();
			IList<Record> storedRecords = CMSDatabaseReaderWriter.GetConfigRecords( Path.GetDirectoryName( cmsConfigFile ), MediaBase.CMSConfigFileIndicator );
			List<AssetAttribute> storedAttributes = storedRecords.OfType<AssetAttribute>().ToList();
			List<AssetAttribute> newAttributes = cmsRecords.OfType<AssetAttribute>().ToList();
			newAttributes.Each( att => storedAttributes.Where( storedAtt => IsMatchingAttribute( storedAtt, att ) ).ToList().Each( matchingAtt => storedAttributes.Remove( matchingAtt ) ) );
			mergedRecords.Append<Record>( newAttributes );
			mergedRecords.Append<Record>( storedAttributes );
			CMSDatabaseReaderWriter.WriteFile( cmsConfigFile, FileInterpretationType.RecordSet, mergedRecords, f => this.Written( this.DatabaseName, f ) );
		}

		/// <summary>
		/// Both times must be UTC. Reference and event data have their own writers. Other types get
		/// a new indexed file named from the type, the start time and the file ids of both ends,
		/// stamped with the end time. A fast trend write may open the range marker armed by
		/// Initialize. Returns the written path, or an empty string without a database name.
		/// </summary>
		public string WriteData(string dbName, CrashFileTypes fileType, IList<Record> dataRecords, DateTime startTime, DateTime endTime, string description)
		{
			PreconditionExtensions.Throws<ArgumentException>( startTime.Kind != DateTimeKind.Utc, "WriteData time must be UTC" );
			PreconditionExtensions.Throws<ArgumentException>( endTime.Kind != DateTimeKind.Utc, "WriteData time must be UTC" );
			string result = string.Empty;
			lock ( this._lock )
			{
				if ( dbName.IsNotNullOrEmpty() )
				{
					string baseFolder = CMSHistoricalDatabaseReader.GetBaseFolder( dbName );
					string fileExtension = MediaBase.CrashFolderCompressedDataExtension;
					FileInterpretationType interpretationType = FileInterpretationType.Indexed;
					if ( fileType == CrashFileTypes.Reference )
					{
						result = this.WriteReferenceData( baseFolder, dataRecords );
						// Reference files are stamped with the current time, not a data time.
						UpdateFileTime( result, DateTime.UtcNow );
					}
					else if ( fileType == CrashFileTypes.Event )
					{
						result = this.WriteEventData( baseFolder, startTime, endTime, dataRecords );
					}
					else
					{
						result = Path.Combine( baseFolder, this.SetFileName( fileType, startTime, endTime, description, fileExtension ) );
						this.WriteDataInner( result, interpretationType, dataRecords );
						UpdateFileTime( result, endTime );
					}
					if ( fileType == CrashFileTypes.FastTrend )
						this.UpdateFastTrendRange( startTime );
				}
			}
			return result;
		}

		private void WriteDataInner(string fileName, FileInterpretationType interpretationType, IList<Record> dataRecords)
		{
			string directoryName = Path.GetDirectoryName( fileName );
			if ( !Directory.Exists( directoryName ) )
				Directory.CreateDirectory( directoryName );
			Log.It( LogAt.Info, this.DatabaseName + "(" + this.NameId + ")::Writing File: " + fileName, () => CMSDatabaseReaderWriter.WriteFile( fileName, interpretationType, dataRecords, f => this.Written( this.DatabaseName, f ) ) );
		}

		/// <summary>
		/// Splits records by event resource, keeping only event views whose code is valid for that
		/// resource, and writes one record-set file per resource that has any. Both files get the
		/// same name, built from the start and end file ids. With both resources present, the
		/// returned path is the system events file, because it is written last.
		/// </summary>
		private string WriteEventData(string baseFolder, DateTime startTime, DateTime endTime, IList<Record> dataRecords)
		{
			string result = string.Empty;
			FileInterpretationType interpretationType = FileInterpretationType.RecordSet;
			IFileTimeId startFileTime = this.fileNameTimeHelper.GetFileTime( startTime );
			IFileTimeId endFileTime = this.fileNameTimeHelper.GetFileTime( endTime );
			string eventFolder = MediaBase.EventFolder;
			string eventExtension = MediaBase.EventFileExtension;
			foreach ( CommunicationDevice.Resource eventType in CmsEventTypes )
			{
				IList<Record> events = dataRecords.Where( rec =>
				{
					EventView eventView = rec as EventView;
					return eventView != null && eventView.EventType == eventType
						&& ( eventType == CommunicationDevice.Resource.AlarmEvents && BaseEventService.IsValidAlarmEventType( (int)eventView.Event )
							|| eventType == CommunicationDevice.Resource.SystemEvents && BaseEventService.IsValidSystemEventType( (int)eventView.Event ) );
				} ).ToList();
				if ( !events.Any() )
					continue;
				string eventTypeFolder = Path.Combine( baseFolder, eventFolder, eventType.ToString() );
				string eventFileName = MediaBase.GetProtoFileName( new List<IFileTimeId> { startFileTime, endFileTime }, string.Empty, eventFolder, eventExtension, true );
				result = Path.Combine( eventTypeFolder, eventFileName );
				string directoryName = Path.GetDirectoryName( result );
				if ( !Directory.Exists( directoryName ) )
					Directory.CreateDirectory( directoryName );
				string eventFile = result;
				Log.It( LogAt.Info, this.DatabaseName + "(" + this.NameId + ")::Writing File: " + eventFile, () => CMSDatabaseReaderWriter.WriteFile( eventFile, interpretationType, events, f => this.Written( this.DatabaseName, f ) ) );
				UpdateFileTime( eventFile, endTime );
			}
			return result;
		}

		/// <summary>
		/// Both ends of the name come from the fast trend base time, so each call produces the same
		/// reference file name.
		/// </summary>
		private string WriteReferenceData(string baseFolder, IList<Record> dataRecords)
		{
			FileInterpretationType interpretationType = FileInterpretationType.RecordSet;
			IFileTimeId startFileTime = this.fileNameTimeHelper.GetFileTime( FastTrendData.BaseTime );
			IFileTimeId endFileTime = this.fileNameTimeHelper.GetFileTime( FastTrendData.BaseTime );
			string referenceFolder = MediaBase.ReferenceFolder;
			string referenceExtension = MediaBase.ReferenceFileExtension;
			string referenceFileName = MediaBase.GetProtoFileName( new List<IFileTimeId> { startFileTime, endFileTime }, string.Empty, referenceFolder, referenceExtension, false );
			string result = Path.Combine( baseFolder, referenceFolder, referenceFileName );
			string directoryName = Path.GetDirectoryName( result );
			if ( !Directory.Exists( directoryName ) )
				Directory.CreateDirectory( directoryName );
			Log.It( LogAt.Info, this.DatabaseName + "(" + this.NameId + ")::Writing File: " + result, () => CMSDatabaseReaderWriter.WriteFile( result, interpretationType, dataRecords, f => this.Written( this.DatabaseName, f ) ) );
			return result;
		}

		/// <summary>
		/// The type folder and the start time to the second, in the pattern below, form the type
		/// part; MediaBase.GetFileName is given it together with both file ids and the description.
		/// </summary>
		private string SetFileName(CrashFileTypes fileType, DateTime startTime, DateTime endTime, string description, string fileExtension)
		{
			IFileTimeId startFileTime = this.fileNameTimeHelper.GetFileTime( startTime );
			IFileTimeId endFileTime = this.fileNameTimeHelper.GetFileTime( endTime );
			string fileTypeName = MediaBase.GetFileTypeFolder( fileType ) + "_" + startTime.ToString( "yyyy.MM.dd.HH.mm.ss" );
			return MediaBase.GetFileName( new List<IFileTimeId> { startFileTime, endFileTime }, description, fileTypeName, fileExtension );
		}

		/// <summary>
		/// Only fast trend and waveform types are appended; other types are written whole through
		/// WriteData. The current file for the type and description comes from GetLastFile, which
		/// creates one when needed. Records already covered by the file are dropped and the rest
		/// are appended. The file rolls over when AppendFile sets CreateNew or a request is pending
		/// for the type.
		/// </summary>
		public string AppendData(string databaseName, CrashFileTypes fileType, IList<Record> dataRecords, Range<DateTime> dataRange, string description)
		{
			PreconditionExtensions.Throws<ArgumentException>( dataRange.Start.Kind != DateTimeKind.Utc, "AppendData time must be UTC" );
			PreconditionExtensions.Throws<ArgumentException>( dataRange.End.Kind != DateTimeKind.Utc, "AppendData time must be UTC" );
			string result = string.Empty;
			lock ( this._lock )
			{
				if ( this.DatabaseName.IsNullOrEmpty() )
					return result;
				if ( fileType != CrashFileTypes.FastTrend && fileType != CrashFileTypes.Waveform && fileType != CrashFileTypes.WaveformFastTrend )
					return this.WriteData( databaseName, fileType, dataRecords, dataRange.Start, dataRange.End, description );

				LastFileMetadata appendFile = this.GetLastFile( databaseName, fileType, dataRange, description );
				if ( appendFile.FileName.IsNullOrEmpty() )
				{
					Log.AtError( "AD::Failed to get last file: " + databaseName + " File Type: " + fileType.ToString() + " Description: " + description );
					return result;
				}
				try
				{
					string directoryName = Path.GetDirectoryName( appendFile.FileName );
					if ( !Directory.Exists( directoryName ) )
						Directory.CreateDirectory( directoryName );
					LastFileMetadata appendFileResult = new LastFileMetadata();
					// Stays at MaxValue when no record is kept, a value UpdateFastTrendRange
					// ignores.
					DateTime startDataTime = DateTime.MaxValue;
					DateTime endDataTime = appendFile.DataEndTime;
					IList<Record> validDataRecords = new List<Record>();
					foreach ( Record record in dataRecords )
					{
						DateTime recordStartTime = ( (IRecordTime)record ).GetRecordTime( false );
						DateTime recordEndTime = ( (IRecordTime)record ).GetRecordTime( true );
						// A record starting at or after the file's current end is kept whole.
						// Example: file end 10:00:00, record starting 10:00:00 is kept.
						if ( recordStartTime >= appendFile.DataEndTime )
						{
							if ( recordStartTime < startDataTime )
								startDataTime = recordStartTime;
							IFastTrend fastTrend = record as IFastTrend;
							if ( fastTrend != null )
								FastTrendExtensions.IsOutOfOrder( fastTrend, true );
							validDataRecords.Add( record );
						}
						else if ( fileType == CrashFileTypes.FastTrend )
						{
							// A fast trend record that starts earlier keeps only its values at or
							// after the file end. Example: values at 09:59:58, 10:00:00 and
							// 10:00:02 become a new record of the last two, starting 10:00:00.
							// Earlier waveform records are dropped entirely.
							List<NormevexValue> newValues = ( (IFastTrend)record ).GetAll().Where( mv => mv.TimeValue >= appendFile.DataEndTime ).ToList();
							if ( newValues.Any() )
							{
								IFastTrend newFastTrend = new FastTrendData( record.Id, newValues );
								recordStartTime = ( (IRecordTime)newFastTrend ).GetRecordTime( false );
								recordEndTime = ( (IRecordTime)newFastTrend ).GetRecordTime( true );
								if ( recordStartTime < startDataTime )
									startDataTime = recordStartTime;
								validDataRecords.Add( newFastTrend as Record );
							}
						}
						// The end is widened by every record's end, dropped records included.
						if ( recordEndTime > endDataTime )
							endDataTime = recordEndTime;
					}
					Log.It<LastFileMetadata>( LogAt.Info, this.DatabaseName + "(" + this.NameId + ")::Appending File: " + appendFile.FileName + " Record count:" + $" {validDataRecords.Count} Start: {startDataTime} End: {endDataTime}",
						() => appendFileResult = CMSDatabaseReaderWriter.AppendFile( appendFile.FileName, validDataRecords, new Range<DateTime>( startDataTime, endDataTime ), f => this.Written( this.DatabaseName, f ) ) );
					if ( fileType == CrashFileTypes.FastTrend )
						this.UpdateFastTrendRange( startDataTime );
					// Rolls over to a new file when AppendFile asks for it or a request is pending
					// for this type.
					this.CheckCreateNextFile( databaseName, fileType, new Range<DateTime>( appendFileResult.DataStartTime, appendFileResult.DataEndTime ), description, appendFileResult.CreateNew );
					result = appendFileResult.FileName;
					UpdateFileTime( result, appendFileResult.DataEndTime );
				}
				catch ( FileCorruptionException ex )
				{
					ex.Log( this.DatabaseName + " (" + this.NameId + "): File is corrupt: " + appendFile.FileName );
					// A corrupt file is replaced by a new one for the next append, then the
					// exception goes on to the caller.
					this.CheckCreateNextFile( databaseName, fileType, dataRange, description, true );
					throw;
				}
			}
			return result;
		}

		/// <summary>
		/// Returns the current file for the type and key. A new compressed file is created when the
		/// entry is missing, unnamed, gone from disk or corrupt; CreateCompressedFile is given the
		/// range end and the type's size. A new entry's start and end are both set to the range
		/// start, so AppendData accepts every record from that time on.
		/// </summary>
		private LastFileMetadata GetLastFile(string databaseName, CrashFileTypes fileType, Range<DateTime> dataRange, string description)
		{
			IDictionary<string, LastFileMetadata> fileMap;
			lock ( this._lock )
			{
				if ( !this.lastFileNameMap.TryGetValue( fileType, out fileMap ) )
				{
					Log.AtInfo( this.DatabaseName + " (" + this.NameId + ")::Creating Last FileName Map for " + fileType.ToString() );
					fileMap = new Dictionary<string, LastFileMetadata>();
					this.lastFileNameMap[ fileType ] = fileMap;
				}
			}
			string idDescription = description;
			if ( idDescription.IsNullOrEmpty() )
				idDescription = Guid.Empty.ToString();
			if ( !fileMap.TryGetValue( idDescription, out LastFileMetadata lastFile ) || lastFile.FileName.IsNullOrEmpty() || !File.Exists( lastFile.FileName ) || IsCorruptFile( lastFile.FileName ) )
			{
				string nextFileName = CMSDatabaseReaderWriter.CreateCompressedFile( databaseName, fileType, GetFileInterpretationType( fileType ), dataRange.End, description, this.GetFileSize( fileType ), this.fileNameTimeHelper );
				bool inLastFileMap = fileMap.TryGetValue( idDescription, out lastFile );
				Log.AtInfo( this.DatabaseName + " (" + this.NameId + ")::Creating FIRST file.  In last file map: " + inLastFileMap.ToString()
					+ " File name: " + ( lastFile != null ? lastFile.FileName : string.Empty )
					+ " File Exists: " + ( lastFile != null && File.Exists( lastFile.FileName ) ).ToString()
					+ " Is corrupt: " + ( lastFile != null && IsCorruptFile( lastFile.FileName ) ).ToString()
					+ " Type: " + fileType.ToString()
					+ " DB Name: " + databaseName
					+ " Description: " + description
					+ " ID Description: " + idDescription
					+ " Next File Name: " + nextFileName );
				lastFile = new LastFileMetadata( nextFileName, dataRange.Start, dataRange.Start );
				fileMap[ idDescription ] = lastFile;
				Log.AtInfo( this.DatabaseName + " (" + this.NameId + ")::Setting current file for: " + fileType.ToString() + " key: " + idDescription + " file: " + nextFileName );
			}
			return lastFile;
		}

		/// <summary>
		/// Does nothing unless a roll-over is asked for directly or is pending for this type. The
		/// new file's entry starts and ends at the given range start. A waveform roll-over marks
		/// the waveform fast trend type, so its next append rolls over too and the pair stays
		/// aligned; the type's own request is then cleared.
		/// </summary>
		private void CheckCreateNextFile(string databaseName, CrashFileTypes fileType, Range<DateTime> dataRange, string description, bool createNew)
		{
			this.createNewFile.TryGetValue( fileType, out bool createNewRequested );
			if ( !createNew && !createNewRequested )
				return;
			string nextFileName = CMSDatabaseReaderWriter.CreateCompressedFile( databaseName, fileType, GetFileInterpretationType( fileType ), dataRange.End, description, this.GetFileSize( fileType ), this.fileNameTimeHelper );
			Log.AtInfo( this.DatabaseName + " (" + this.NameId + ")::Creating new file: " + createNew.ToString() + " Type: " + fileType.ToString() + " DB Name: " + databaseName + " Description: " + description + " Next File Name: " + nextFileName );
			string idDescription = description;
			if ( idDescription.IsNullOrEmpty() )
				idDescription = Guid.Empty.ToString();
			lock ( this._lock )
			{
				if ( !this.lastFileNameMap.TryGetValue( fileType, out IDictionary<string, LastFileMetadata> fileMap ) )
				{
					Log.AtInfo( this.DatabaseName + " (" + this.NameId + ")::Creating Last FileName Map for " + fileType.ToString() );
					fileMap = new Dictionary<string, LastFileMetadata>();
					this.lastFileNameMap[ fileType ] = fileMap;
				}
				fileMap[ idDescription ] = new LastFileMetadata( nextFileName, dataRange.Start, dataRange.Start );
			}
			Log.AtInfo( this.DatabaseName + " (" + this.NameId + ")::Setting current file for: " + fileType.ToString() + " key: " + idDescription + " file: " + nextFileName );
			if ( HasDependent( fileType ) )
				this.createNewFile[ GetDependent( fileType ) ] = true;
			this.createNewFile[ fileType ] = false;
		}

		private static bool HasDependent(CrashFileTypes fileType)
		{
			return fileType == CrashFileTypes.Waveform;
		}

		private static CrashFileTypes GetDependent(CrashFileTypes fileType)
		{
			CrashFileTypes result = CrashFileTypes.Folder;
			if ( fileType == CrashFileTypes.Waveform )
				result = CrashFileTypes.WaveformFastTrend;
			return result;
		}

		/// <summary>
		/// Corrupt means the file holds snapshots but no data end can be read; a file without
		/// snapshots is not corrupt.
		/// </summary>
		private static bool IsCorruptFile(string fileName)
		{
			return CMSDatabaseReaderWriter.GetNumberOfSnapshotsInFile( fileName ) != 0 && DateTime.MinValue == CMSDatabaseReaderWriter.GetDataRangeOfFile( fileName ).End;
		}

		/// <summary>
		/// Compressed indexed storage for the appendable types, record sets for events, a plain
		/// stream otherwise.
		/// </summary>
		private static FileInterpretationType GetFileInterpretationType(CrashFileTypes fileType)
		{
			FileInterpretationType result = FileInterpretationType.Stream;
			if ( fileType == CrashFileTypes.FastTrend || fileType == CrashFileTypes.Waveform || fileType == CrashFileTypes.WaveformFastTrend )
				result = FileInterpretationType.IndexedCompressed;
			else if ( fileType == CrashFileTypes.Event )
				result = FileInterpretationType.RecordSet;
			return result;
		}

		/// <summary>
		/// Sizes passed to CreateCompressedFile: 1 &lt;&lt; 26 is 67,108,864 bytes for fast trend,
		/// 1 &lt;&lt; 23 is 8,388,608 for waveform, and 1 &lt;&lt; 20 is 1,048,576 otherwise.
		/// </summary>
		public long GetFileSize(CrashFileTypes fileType)
		{
			long result = 1L << 20;
			if ( fileType == CrashFileTypes.FastTrend )
				result = 1L << 26;
			else if ( fileType == CrashFileTypes.Waveform )
				result = 1L << 23;
			return result;
		}

		/// <summary>
		/// Cuts the given file id range out of the range marker files. A marker ending before the
		/// range end is deleted. A marker starting before the range end but reaching past it is
		/// replaced by one that starts at the range end and keeps its own end.
		/// </summary>
		private void RemoveFastTrendRange(Tuple<IFileTimeId, IFileTimeId> fileTimeRange)
		{
			lock ( this._lock )
			{
				try
				{
					if ( this.DatabaseName.IsNullOrEmpty() )
						return;
					string baseFolder = CMSHistoricalDatabaseReader.GetBaseFolder( this.DatabaseName );
					string ftrFolder = Path.Combine( baseFolder, MediaBase.FastTrendRangeFolder );
					if ( !Directory.Exists( ftrFolder ) )
						return;
					// Each prefix is base, separator, interval, separator, matching how marker
					// names begin, so plain string comparison orders them against the markers.
					string startPattern = string.Format( MediaBase.FileTimeFormat, fileTimeRange.Item1.BaseTime ) + MediaBase.FilePartsSeparator + string.Format( MediaBase.FileTimeFormat, fileTimeRange.Item1.IntervalTime ) + MediaBase.FilePartsSeparator;
					string endPattern = string.Format( MediaBase.FileTimeFormat, fileTimeRange.Item2.BaseTime ) + MediaBase.FilePartsSeparator + string.Format( MediaBase.FileTimeFormat, fileTimeRange.Item2.IntervalTime ) + MediaBase.FilePartsSeparator;
					List<string> rangeFiles = new List<string>();
					rangeFiles.Append( Directory.EnumerateFiles( ftrFolder ).Where( f => string.Compare( Path.GetFileNameWithoutExtension( f ), startPattern ) < 0 ) );
					rangeFiles.Append( Directory.EnumerateFiles( ftrFolder ).Where( f => string.Compare( Path.GetFileNameWithoutExtension( f ), startPattern ) >= 0 && string.Compare( Path.GetFileNameWithoutExtension( f ), endPattern ) <= 0 ) );
					rangeFiles.Append( Directory.EnumerateFiles( ftrFolder ).FirstOrDefault( f => string.Compare( Path.GetFileNameWithoutExtension( f ), endPattern ) > 0 ) );
					foreach ( string rangeFile in rangeFiles )
					{
						string[] fileParts = Path.GetFileNameWithoutExtension( rangeFile ).Split( MediaBase.FilePartsSeparator[ 0 ] );
						// When the name cannot be read, the minimum start and maximum end remain,
						// so the marker is treated as open-ended and trimmed, not deleted.
						IFileTimeId rangeStart = CrashFileTimeId.CreateMin();
						IFileTimeId rangeEnd = CrashFileTimeId.CreateMax();
						try
						{
							if ( fileParts.Length > 1 )
							{
								rangeStart = CrashFileTimeId.Create( Convert.ToInt32( fileParts[ 0 ] ), Convert.ToInt32( fileParts[ 1 ] ) );
								if ( fileParts.Length > 3 )
									rangeEnd = CrashFileTimeId.Create( Convert.ToInt32( fileParts[ 2 ] ), Convert.ToInt32( fileParts[ 3 ] ) );
							}
						}
						catch ( Exception ex )
						{
							ex.Log( this.DatabaseName + " (" + this.NameId + "): Warning - failed to parse file: " + rangeFile );
						}
						// File ids compare by base time first, then by interval within the same
						// base.
						if ( rangeEnd.BaseTime < fileTimeRange.Item2.BaseTime || rangeEnd.BaseTime == fileTimeRange.Item2.BaseTime && rangeEnd.IntervalTime < fileTimeRange.Item2.IntervalTime )
						{
							this.Delete( rangeFile );
						}
						else if ( rangeStart.BaseTime < fileTimeRange.Item2.BaseTime || rangeStart.BaseTime == fileTimeRange.Item2.BaseTime && rangeStart.IntervalTime < fileTimeRange.Item2.IntervalTime )
						{
							string modifiedRangeName = MediaBase.GetProtoFileName( new List<IFileTimeId> { fileTimeRange.Item2, rangeEnd }, MediaBase.FastTrendRangeFolder, string.Empty, MediaBase.FastTrendRangeFileExtension, false );
							string modifiedRangeFile = Path.Combine( baseFolder, modifiedRangeName );
							this.Delete( rangeFile );
							// Range markers are empty files; the range is carried by the name.
							File.Create( modifiedRangeFile ).Dispose();
							this.Written( this.DatabaseName, modifiedRangeName );
							Log.AtInfo( this.DatabaseName + " (" + this.NameId + ")::Creating Modified FT Range: " + modifiedRangeFile );
						}
					}
				}
				catch ( Exception ex )
				{
					ex.Log( this.DatabaseName + " (" + this.NameId + "): Failed to Remove Fast Trend Range" );
				}
			}
		}

		/// <summary>
		/// Walks the range markers in name order and merges overlapping or near-touching ones. A
		/// marker starting within MinimumRangeGapToleranceInMinutes of the current end is merged
		/// into a new marker running from the current start to the file id after its end. A marker
		/// fully inside the current one, or one that ends before it starts, is deleted, and open
		/// markers, whose names contain #, are left alone. Example: 10:00 to 10:30 and 10:31 to
		/// 11:00 merge into one marker from 10:00 to the id after 11:00.
		/// </summary>
		private void CleanseFastTrendRanges(string ftrFolder, string newDB)
		{
			lock ( this._lock )
			{
				string rangeExtension = "." + MediaBase.FastTrendRangeFileExtension;
				List<string> rangeFiles = Directory.EnumerateFiles( ftrFolder ).OrderBy( f => f ).ToList();
				DateTime currentRangeStart = DateTime.MinValue;
				DateTime currentRangeEnd = DateTime.MinValue;
				string currentRangeFile = string.Empty;
				IList<string> filesToDelete = new List<string>();
				IList<string> filesToAdd = new List<string>();
				foreach ( string rangeFile in rangeFiles )
				{
					string fileName = Path.GetFileName( rangeFile );
					IList<string> folderNames = new List<string>();
					Tuple<IFileTimeId, IFileTimeId> fileTimeRange = MediaBase.GetCrashFileEntryParts( rangeFile, folderNames );
					DateTime rangeStart = this.fileNameTimeHelper.GetMinTimeForInterval( fileTimeRange.Item1 );
					DateTime rangeEnd = this.fileNameTimeHelper.GetMinTimeForInterval( fileTimeRange.Item2 );
					if ( rangeStart <= rangeEnd && !fileName.Contains( "#" ) )
					{
						if ( currentRangeEnd != DateTime.MaxValue && rangeStart > currentRangeEnd.AddMinutes( MinimumRangeGapToleranceInMinutes ) )
						{
							currentRangeFile = rangeFile;
							currentRangeStart = rangeStart;
							currentRangeEnd = rangeEnd;
						}
						else if ( rangeEnd > currentRangeEnd )
						{
							filesToDelete.Add( currentRangeFile );
							filesToDelete.Add( rangeFile );
							IFileTimeId mergedStart = this.fileNameTimeHelper.GetFileTime( currentRangeStart );
							IFileTimeId mergedEnd = this.fileNameTimeHelper.GetNextFileTime( rangeEnd );
							string mergedRangeName = string.Format( MediaBase.FileTimeFormat, mergedStart.BaseTime ) + MediaBase.FilePartsSeparator
								+ string.Format( MediaBase.FileTimeFormat, mergedStart.IntervalTime ) + MediaBase.FilePartsSeparator
								+ string.Format( MediaBase.FileTimeFormat, mergedEnd.BaseTime ) + MediaBase.FilePartsSeparator
								+ string.Format( MediaBase.FileTimeFormat, mergedEnd.IntervalTime ) + rangeExtension;
							string mergedRangeFile = Path.Combine( ftrFolder, mergedRangeName );
							filesToAdd.Add( mergedRangeFile );
							currentRangeFile = mergedRangeFile;
							currentRangeEnd = rangeEnd;
						}
						else
						{
							filesToDelete.Add( rangeFile );
						}
					}
					else if ( rangeStart > rangeEnd )
					{
						filesToDelete.Add( rangeFile );
					}
				}
				// Creations run before deletions, so when a merged marker is merged again it is
				// created and then removed, and only the last merged marker of a chain stays.
				filesToAdd.Each( file =>
				{
					File.Create( file ).Dispose();
					this.Written( newDB, file );
					Log.AtInfo( newDB + " (" + this.NameId + ")::Cleansing Range File (add): " + file );
				} );
				filesToDelete.Each( file =>
				{
					this.DeleteInner( file, newDB );
					Log.AtInfo( newDB + " (" + this.NameId + ")::Cleansing Range File (delete): " + file );
				} );
			}
		}

		/// <summary>
		/// Turns the open range marker into a closed one ending at the file id after the last fast
		/// trend data, then removes all open markers and merges the rest. When no last data time
		/// can be read, the open markers are only removed.
		/// </summary>
		private void CloseOutFastTrendRange(string newDB)
		{
			string ftrFolder = Path.Combine( CMSHistoricalDatabaseReader.GetBaseFolder( newDB ), MediaBase.FastTrendRangeFolder );
			if ( !Directory.Exists( ftrFolder ) )
				return;
			string rangeExtension = "." + MediaBase.FastTrendRangeFileExtension;
			string searchPattern = "*" + rangeExtension;
			string openRangePattern = "#" + rangeExtension;
			lock ( this._lock )
			{
				List<string> openRangeFiles = Directory.EnumerateFiles( ftrFolder, searchPattern ).Where( filename => filename.EndsWith( openRangePattern ) ).OrderBy( filename => filename ).ToList();
				if ( openRangeFiles.Any() )
				{
					string lastDataFile = this.GetCurrentFileName( CrashFileTypes.FastTrend, Guid.Empty.ToString() );
					DateTime lastDataTime = DateTime.MinValue;
					if ( lastDataFile.IsNotNullOrEmpty() )
						lastDataTime = CMSDatabaseReaderWriter.GetDataRangeOfFile( lastDataFile ).End;
					if ( lastDataTime != DateTime.MinValue )
					{
						IFileTimeId rangeEnd = this.fileNameTimeHelper.GetNextFileTime( lastDataTime );
						string openRangeFile = openRangeFiles.First();
						// The closed name keeps the open marker's first two parts, its start base
						// and interval, and replaces the rest with the new end.
						string[] fileParts = Path.GetFileName( openRangeFile ).Split( MediaBase.FilePartsSeparator[ 0 ] );
						if ( fileParts.Length > 2 )
						{
							string closedRangeName = fileParts[ 0 ] + MediaBase.FilePartsSeparator + fileParts[ 1 ] + MediaBase.FilePartsSeparator
								+ string.Format( MediaBase.FileTimeFormat, rangeEnd.BaseTime ) + MediaBase.FilePartsSeparator
								+ string.Format( MediaBase.FileTimeFormat, rangeEnd.IntervalTime ) + rangeExtension;
							string closedRangeFile = Path.Combine( ftrFolder, closedRangeName );
							// Any marker already carrying the closed name is removed first, so the
							// new empty file takes its place.
							this.DeleteInner( closedRangeFile, newDB );
							File.Create( closedRangeFile ).Dispose();
							Log.AtInfo( newDB + " (" + this.NameId + ")::Closing FT Range: " + closedRangeFile + " Last data file: " + lastDataFile + " From open file: " + openRangeFile + " Open Count: " + openRangeFiles.Count.ToString() );
							this.DeleteInner( openRangeFile, newDB );
							this.Written( newDB, closedRangeFile );
							UpdateFileTime( closedRangeFile, lastDataTime );
						}
					}
					else
					{
						Log.AtError( "COFTR::Failed to get last data: " + lastDataFile );
					}
					// The first open marker is already gone; DeleteInner skips missing files, so
					// listing it again does nothing.
					foreach ( string openRange in openRangeFiles )
						this.DeleteInner( openRange, newDB );
				}
				this.CleanseFastTrendRanges( ftrFolder, newDB );
			}
		}

		/// <summary>
		/// Creates the open range marker once per Initialize, on the first fast trend write with a
		/// real start time. If an open marker already exists, it returns early and the flag stays
		/// set. When the newest marker reaches the new start, the open marker continues from that
		/// marker's start, and markers with the same start are replaced. Example: the last marker
		/// runs from A to the id after T and new data starts at T, so the open marker starts at A.
		/// </summary>
		private void UpdateFastTrendRange(DateTime startTime)
		{
			lock ( this._lock )
			{
				if ( !this.doCreateOpenRangeFile || startTime == DateTime.MaxValue )
					return;
				string baseFolder = CMSHistoricalDatabaseReader.GetBaseFolder( this.DatabaseName );
				string ftrFolder = Path.Combine( baseFolder, MediaBase.FastTrendRangeFolder );
				string rangeExtension = "." + MediaBase.FastTrendRangeFileExtension;
				string searchPattern = "*" + rangeExtension;
				string openRangePattern = "#" + rangeExtension;
				if ( !Directory.Exists( ftrFolder ) )
					Directory.CreateDirectory( ftrFolder );
				if ( Directory.EnumerateFiles( ftrFolder, searchPattern ).Any( filename => filename.EndsWith( openRangePattern ) ) )
					return;
				string lastRangeFile = Directory.EnumerateFiles( ftrFolder, searchPattern ).OrderBy( filename => filename ).LastOrDefault();
				// Without any marker these defaults never pass the comparison below, so the open
				// range starts at the new data.
				IFileTimeId lastRangeStart = CrashFileTimeId.CreateMax();
				IFileTimeId lastRangeEnd = CrashFileTimeId.CreateMin();
				if ( lastRangeFile.IsNotNullOrEmpty() )
				{
					IList<string> folderNames = new List<string>();
					Tuple<IFileTimeId, IFileTimeId> lastRange = MediaBase.GetCrashFileEntryParts( lastRangeFile, folderNames );
					DateTime lastRangeStartTime = this.fileNameTimeHelper.GetMinTimeForInterval( lastRange.Item1 );
					DateTime lastRangeEndTime = this.fileNameTimeHelper.GetMinTimeForInterval( lastRange.Item2 );
					lastRangeStart = this.fileNameTimeHelper.GetFileTime( lastRangeStartTime );
					lastRangeEnd = this.fileNameTimeHelper.GetNextFileTime( lastRangeEndTime );
				}
				IFileTimeId openRangeStart = this.fileNameTimeHelper.GetFileTime( startTime );
				if ( lastRangeEnd.BaseTime > openRangeStart.BaseTime || lastRangeEnd.BaseTime == openRangeStart.BaseTime && lastRangeEnd.IntervalTime >= openRangeStart.IntervalTime )
					openRangeStart = lastRangeStart;
				string replacedFilesPattern = string.Format( MediaBase.FileTimeFormat, openRangeStart.BaseTime ) + MediaBase.FilePartsSeparator
					+ string.Format( MediaBase.FileTimeFormat, openRangeStart.IntervalTime ) + MediaBase.FilePartsSeparator + "*" + rangeExtension;
				IFileTimeId openRangeEnd = CrashFileTimeId.CreateMax();
				string openRangeName = MediaBase.GetProtoFileName( new List<IFileTimeId> { openRangeStart, openRangeEnd }, MediaBase.FastTrendRangeFolder, string.Empty, MediaBase.FastTrendRangeFileExtension, false );
				List<string> replacedFiles = Directory.EnumerateFiles( ftrFolder, replacedFilesPattern, SearchOption.TopDirectoryOnly ).ToList();
				string openRangeFile = Path.Combine( baseFolder, openRangeName );
				replacedFiles.Each( file => this.Delete( file ) );
				File.Create( openRangeFile ).Dispose();
				Log.AtInfo( this.DatabaseName + " (" + this.NameId + ")::Creating FT Range: " + openRangeFile );
				this.Written( this.DatabaseName, openRangeFile );
				UpdateFileTime( openRangeFile, startTime );
				this.doCreateOpenRangeFile = false;
			}
		}

		/// <summary>
		/// Stamps creation, access and write times with the given data time; missing files and any
		/// failure are ignored.
		/// </summary>
		private static void UpdateFileTime(string fileName, DateTime dataTime)
		{
			if ( !File.Exists( fileName ) )
				return;
			try
			{
				lock ( string.Intern( fileName.ToLower() ) )
				{
					File.SetCreationTime( fileName, dataTime );
					File.SetLastAccessTime( fileName, dataTime );
					File.SetLastWriteTime( fileName, dataTime );
				}
			}
			catch ( Exception )
			{
			}
		}

		public void Deleted(string databaseName, IList<string> fileName)
		{
			// Listeners run on a background task, so the caller does not wait on them, and their
			// exceptions are logged here.
			Task.Factory.QueueBackgroundTask( () =>
			{
				try
				{
					this.DeletedEvent?.Invoke( databaseName, fileName );
				}
				catch ( Exception ex )
				{
					ex.Log( this.DatabaseName + " (" + this.NameId + "): Failed to invoke delete event" );
				}
			} );
		}

		public void Written(string databaseName, string fileName)
		{
			// Each notification runs on its own task, so listeners may see notifications in a
			// different order from the writes.
			Task.Factory.StartNew( () =>
			{
				try
				{
					this.WrittenEvent?.Invoke( databaseName, fileName );
				}
				catch ( Exception ex )
				{
					ex.Log( this.DatabaseName + " (" + this.NameId + "): Failed to invoke written event" );
				}
			} );
		}

		public void RegisterEvents(IService serviceEvents)
		{
		}

		public void HeartBeat()
		{
		}

		/// <summary>
		/// Deletes the files directly inside the folder for the type and keeps its subfolders. The
		/// Folder type runs one full pass of DeleteOldestData instead. A type not listed leaves the
		/// folder part empty, so the files directly in the base folder are targeted. Returns false
		/// only when an exception is caught.
		/// </summary>
		public bool ClearData(CrashFileTypes fileType)
		{
			string baseFolder = CMSHistoricalDatabaseReader.GetBaseFolder( this.DatabaseName );
			string dataFolder = string.Empty;
			bool clearAll = false;
			try
			{
				switch ( fileType )
				{
					case CrashFileTypes.Reference:
						dataFolder = MediaBase.ReferenceFolder;
						break;
					case CrashFileTypes.WaveformFastTrend:
						dataFolder = MediaBase.FastTrendWaveformFolder;
						break;
					case CrashFileTypes.Waveform:
						dataFolder = MediaBase.WaveformFolder;
						break;
					case CrashFileTypes.Event:
						dataFolder = MediaBase.EventFolder;
						break;
					case CrashFileTypes.FastTrend:
						dataFolder = MediaBase.FastTrendFolder;
						break;
					case CrashFileTypes.Folder:
						clearAll = true;
						break;
				}
				if ( clearAll )
					return this.DeleteOldestData( () => true );
				foreach ( string fileName in Directory.GetFiles( Path.Combine( baseFolder, dataFolder ) ) )
					this.Delete( fileName );
				Log.AtInfo( $"Reference file are removed from XC database {this.DatabaseName}" );
				return true;
			}
			catch ( Exception ex )
			{
				ex.Log( "Removing files failed: " + baseFolder + "_" + fileType.ToString() );
				return false;
			}
		}
	}
}
