/*
 * Loads a CMS file into two in-memory stores and writes their changes back to it. OpenFile
 * initializes the reader, picks a time window, fills DataStore through InitializeDataStore and
 * UserEventAndReferenceStore through InitializeEventStore, then sets IsOpen and NeedsReprocessing.
 * While the file is open and a store is dirty, CheckNeedsSaving either asks to save in place
 * (CheckSaveChanges) or, when reprocessing, offers to copy the file to a new name and save there
 * (PromptUpdateFileFormat). Both paths end in SaveZipFile, which flushes the dirty stores through
 * the buffer service into the writer. Close clears IsOpen, closes reader and writer and empties
 * both stores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Service;
using Setpoint.Core;

namespace Normevex.Client.CMS.Services.Files
{
    public class ProviderCommitBase : IProviderCommit
    {
        public int MaxEvents { get; set; }
        
        private readonly IBufferService bufferService;
        /// <summary>
        /// Holds the configuration records loaded by InitializeDataStore and saved by SaveZipFile.
        /// </summary>
        protected readonly IStore DataStore;
        /// <summary>
        /// Holds reference records loaded by InitializeEventStore; SaveZipFile writes its
        /// references and its Comment-type events.
        /// </summary>
        protected readonly IStore UserEventAndReferenceStore;
        protected readonly IBufferedDataRetrieval CmsFileDataService;
        protected readonly IBufferedDataWriter CmsFileDataWriter;
        /// <summary>
        /// Set by OpenFile and cleared by Close; while false, CheckNeedsSaving never prompts or
        /// saves.
        /// </summary>
        protected bool IsOpen;

        /// <summary>
        /// Leaves every store, service and writer null, so CheckNeedsSaving returns true without
        /// saving and Close skips all its null-conditional calls.
        /// </summary>
        public ProviderCommitBase()
        {
        }

        public ProviderCommitBase(IStore store, IStore eventStore, IBufferedDataRetrieval bufferedDataService, IBufferService bufferService, IBufferedDataWriter bufferedDataWriter)
        {
            DataStore = store;
            UserEventAndReferenceStore = eventStore;
            CmsFileDataService = bufferedDataService;
            CmsFileDataWriter = bufferedDataWriter;
            this.bufferService = bufferService;

            MaxEvents = int.MaxValue;
        }

        /// <summary>
        /// checks if file needs saving and processing
        /// </summary>
        /// <param name="prompt"></param>
        /// <param name="reprocess"></param>
        /// <returns></returns>
        public bool CheckNeedsSaving(bool prompt, bool reprocess)
        {
            // True means the caller may go on; false is returned only when the user cancels or the
            // save fails. If IsDirty or a helper throws here, the catch below logs it and true is
            // still returned.
            bool result = true;
            try
            {
                if (IsOpen && UserEventAndReferenceStore != null && DataStore != null && IsDirty())
                {
                    // In reprocess mode the user is offered a copy to a new file; otherwise the
                    // changes are saved in place, silently when prompt is false.
                    result = reprocess ? CheckUpdateFileFormat() : CheckSaveChanges(prompt);
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to check file save.");
            }
            return result;
        }

        public bool NeedsReprocessing { get; private set; }

        /// <summary>
        /// Yes saves in place and returns true, No discards nothing and returns true with the
        /// stores still dirty, and Cancel returns false. A failed save, including the exception
        /// SaveZipFile rethrows, also returns false.
        /// </summary>
        private bool CheckSaveChanges(bool prompt)
        {
            bool result = true;
            try
            {
                MessageBoxResult questionResult = MessageBoxResult.No;

                if (prompt)
                {
                    // questionResult is captured by the delegate and read after UI.Update returns,
                    // so the check below sees the answer only if the delegate has run by then.
                    UI.Update(() =>
                    {
                        questionResult = MessageBox.Show(UI.MainControl as Window, Strings.SaveAttributeChangesQuestion, Strings.UnsavedChanges, MessageBoxButton.YesNoCancel);
                    });
                }

                if (!prompt || questionResult == MessageBoxResult.Yes)
                {
                    UpdateFile();
                }
                else if (questionResult == MessageBoxResult.Cancel)
                {
                    result = false;
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to save changes");
                result = false;
            }
            return result;
        }

        protected virtual bool CheckUpdateFileFormat()
        {
            // Passes CmsFileDataService, which is the service SaveZipFile reads the target file
            // name from, so the redirect inside PromptUpdateFileFormat changes where UpdateFile
            // writes.
            return PromptUpdateFileFormat(CmsFileDataService);
        }

        /// <summary>
        /// This function will force update a cms file
        /// </summary>
        protected bool PromptUpdateFileFormat(IBufferedDataRetrieval dataService)
        {
            // A null service returns true without asking. Yes leads to a save dialog, No returns
            // true without saving, and Cancel returns false.
            bool result = true;
            try
            {
                if (dataService == null)
                {
                    return true;
                }

                var questionResult = MessageBoxResult.No;

                UI.Update(() =>
                {
                    questionResult = MessageBox.Show(UI.MainControl as Window, Strings.CrashFileIsCorrupt_SaveAsQuestion, Strings.UpdateCMSFormat, MessageBoxButton.YesNoCancel);
                });

                if (questionResult == MessageBoxResult.Yes)
                {
                    var fileName = UI.ShowSaveDialog(Strings.UpdateCMSFormat, Strings.ExportDataFileFormat, true);
                    // "Cancel" for save
                    if (fileName != string.Empty)
                    {
                        UI.Busy();
                        try
                        {
                            // A false result, for example when there is no writer, skips the save
                            // and returns false with no notification.
                            result = ReprocessFile(fileName);

                            if (result)
                            {
                                string orginalFile = dataService.DatabaseName;
                                // SaveZipFile initializes the writer with
                                // CmsFileDataService.DatabaseName, so pointing the service at the
                                // new file here makes UpdateFile write into the copy; this only
                                // has that effect when dataService is that same object.
                                dataService.Initialize(fileName, string.Empty);
                                try
                                {
                                    UpdateFile();
                                }
                                finally
                                {
                                    // Go back to the inital file
                                    dataService.Initialize(orginalFile, string.Empty);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            e.Log("Save failed");
                            // If the copy or write throws, the result is false and the user gets
                            // a notification.
                            result = false;
                            UI.Notifier.Notify = "Save Failed";
                        }
                        finally
                        {
                            UI.NotBusy();
                        }
                    }
                }
                else if (questionResult == MessageBoxResult.Cancel)
                {
                    result = false;
                }
            }
            catch (Exception e)
            {
                // Errors outside the inner try are only logged, so result stays at whatever it
                // was, usually true.
                e.Log("Failed to update file format");
            }

            return result;
        }

        /// <summary>
        /// Throws if either store is null; CheckNeedsSaving checks both before calling it.
        /// </summary>
        public bool IsDirty()
        {
            return UserEventAndReferenceStore.IsDirty || DataStore.IsDirty;
        }

        protected virtual void UpdateFile()
        {
            SaveZipFile(DataStore, UserEventAndReferenceStore);
        }

        /// <summary>
        /// copies the inital file into a new file
        /// </summary>
        protected bool ReprocessFile(string newFileName)
        {
            var result = false;
            if (CmsFileDataWriter != null)
            {
                result = CmsFileDataWriter.SaveFile(newFileName);
            }
            return result;
        }

        /// <summary>
        /// Save the working store data, the offline store data and the events to a new file; Connect/Download
        /// zipped file will be saved
        /// </summary>
        /// <param name="configStore"></param>
        /// <param name="eventStore"></param>
        private void SaveZipFile(IStore configStore, IStore eventStore)
        {
            // Without a writer nothing is saved and the stores stay dirty; the caller still sees
            // success.
            if (CmsFileDataWriter == null)
            {
                return;
            }

            try
            {
                // CmsFileDataService must be non-null here; otherwise the exception goes to the
                // catch below and is rethrown.
                CmsFileDataWriter.Initialize(CmsFileDataService.DatabaseName);

                if (configStore != null && configStore.IsDirty)
                {
                    // The whole configuration store is retrieved and sent, not just the changed
                    // records, and its dirty flag is cleared only after the flush, so a failed
                    // flush leaves it dirty for the next attempt.
                    var list = configStore.Retrieve().ToObjects();
                    bufferService.SetConfig(list.ToStream());
                    bufferService.FlushConfig(new List<IBufferedDataWriter> {CmsFileDataWriter});
                    configStore.IsDirty = false;
                }
                
                if (eventStore != null && eventStore.IsDirty)
                {
                    var references = eventStore.All(new ReferenceData()).ToList().ConvertAll(rd => rd as Record);
                    // Only events of type Comment are written; references are all written. Both
                    // are flushed together as the Comments file type.
                    var events = eventStore.All(new CmsEventRecordView()).Where(ev => ev.EventType == EventType.Comment).ToList().ConvertAll(rd => rd as Record);

                    bufferService.BufferData(references, false, false);
                    bufferService.BufferData(events, true, false);
                    bufferService.FlushType(CrashFileTypes.Comments, new List<IBufferedDataWriter> {CmsFileDataWriter});
                    // If the config flush succeeded but this section throws, DataStore is already
                    // marked clean while the event store stays dirty.
                    eventStore.IsDirty = false;

                }

                // The writer is closed only on success; after an exception it is left as it was,
                // a notification is shown and the exception is passed to the caller.
                CmsFileDataWriter.CloseWriter();
            }
            catch (Exception e)
            {
                e.Log("Failed to update cms file");
                UI.Update(() =>
                {
                    UI.Notifier.Notify = "Failed to save CMS file";
                });
                // The rethrow reaches CheckSaveChanges, which returns false, or the inner catch in
                // PromptUpdateFileFormat, which shows "Save Failed".
                throw;
            }
        }

        protected void InitializeEventStore(Location root, IBufferedDataRetrieval dataRetrievalService)
        {
            try
            {
                // The store is emptied first, so if reading fails the catch below leaves it empty
                // rather than holding a previous file's data.
                UserEventAndReferenceStore.InitializeToEmptyStore();
                var data = new List<Record>();
                // Reads all Comments-type values over the full time range with no point limit,
                // using CacheId.Empty as the single id.
                var results = dataRetrievalService.GetValues(CrashFileTypes.Comments, new List<CacheId> {CacheId.Empty}, DateTime.MinValue, DateTime.MaxValue, int.MaxValue, DataRetrievalAlgorithm.Full, new System.Threading.CancellationTokenSource());
                var rootSourceFlags = 0;
                var count = 0;
                var eventCount = 0;
                
                foreach (var normevexValue in results.SelectMany(r=>r.Points))
                {
                    // Values whose Description is neither ReferenceData nor CmsEventRecordView are
                    // skipped and not counted.
                    if (normevexValue.Description is ReferenceData rd)
                    {
                        count++;

                        // Root references are those with an empty ParentId; when root is null, as
                        // it is when the file has no DataSource location, no flags are changed.
                        if (root != null && rd.ParentId == System.Guid.Empty)
                        {
                            //This is a root reference, if it contains a Root Source attribute we need to pull it off so that CMS will turn on the first source
                            //at the root, It wll do this based on the file type have a priority to archive over datasource and we need to override that.
                            rd.Flags = rd.Flags.RemoveFlag(TimeSources.IsPrimaryArchive);
                            rd.Flags = rd.Flags.RemoveFlag(TimeSources.IsArchiveRoot);
                        
                            // rootSourceFlags collects the flags left on earlier root references;
                            // a later root that carries all of them has them removed before its
                            // own remaining flags are added to the collection.
                            if (rd.Flags.HasFlag(rootSourceFlags))
                            {
                                rd.Flags = rd.Flags.RemoveFlag(rootSourceFlags);
                            }

                            rootSourceFlags |= rd.Flags;
                        }

                        data.Add(rd);
                    }
                    else if (normevexValue.Description is CmsEventRecordView ev)
                    {
                        eventCount++;
                        data.Append(ev.GetItems());
                    }
                }

                Log.AtInfo($"Connection contains: {count} references and {eventCount} user events (states) for a total of {data.Count} records");

                // The collected records go in as the first list, with the other two lists empty.
                UserEventAndReferenceStore.Transaction(data, new List<Record>(), new List<Record>(), false);
                Log.AtInfo("User events and references have been updated...");
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so OpenFile still marks the file open.
                ex.Log("Failed to initialize file event store");
            }
        }

        /// <summary>
        /// Returns the first DataSource location, or null when there is none; OpenFile passes that
        /// result to InitializeEventStore as the root.
        /// </summary>
        protected Location InitializeDataStore(Database source, IList<Record> inputRecords, DatabaseType dbType, Range<DateTime> timeRange)
        {
            // ModuleInformation records are dropped before extraction, so they never reach
            // DataStore.
            var records = inputRecords.Where(r => !(r is ModuleInformation)).ToList();
            ISetpointConfigExtractor setpointConfigExtractor = new SetpointConfigExtractor();
            IList<Record> extractedConfig = setpointConfigExtractor.ExtractGenericConfig(records);

            // OfType yields the same Location instances held in extractedConfig, so the edits
            // below are what DataStore.Send later receives.
            var importLocations = extractedConfig.OfType<Location>().ToList();

            importLocations.Each(loc => loc.IsSelected = false);
            importLocations.Each(loc =>
            {
                loc.Database = source.DatabaseName;
                loc.Server = source.ServerName;
                loc.ConnectionString = source.ConnectionString;
                // For a domain of "D" and a user of "U" this gives "D\U".
                loc.RemoteUserName = source.DomainName + "\\" + source.UserName;
                loc.DBType = dbType;
            });
            Location bookmarkLoc = importLocations.FirstOrDefault(l => l.IsBookmarkLocation);
            Location dataSource = importLocations.FirstOrDefault(l => l.AssetType == NormevexAFElementType.DataSource);

            if (dataSource != null)
            {
                // The time range is applied only when both ends are real times; the full MinValue
                // to MaxValue range from OpenFile, or a MinValue to MinValue range when nothing
                // was found, leaves the data source's own times unchanged.
                if (timeRange.Start != DateTime.MinValue && timeRange.Start != DateTime.MaxValue && timeRange.End != DateTime.MinValue && timeRange.End != DateTime.MaxValue)
                {
                    CoreConfigurationHelper.UpdateRootLocation(dataSource, timeRange.Start, timeRange.End);
                }

                // The bookmark's selection and query settings move onto the data source, which is
                // then always marked as the bookmark location; if the first bookmark is the data
                // source itself this copy changes nothing.
                if (bookmarkLoc != null)
                {
                    dataSource.BookmarkId = bookmarkLoc.BookmarkId;
                    dataSource.Arguments = bookmarkLoc.Arguments;
                    dataSource.IsSelected = bookmarkLoc.IsSelected;
                    dataSource.Types = bookmarkLoc.Types;
                    dataSource.UserName = bookmarkLoc.UserName;
                }

                dataSource.IsBookmarkLocation = true;
            }

            // Paths are set only under the data source, starting with an empty path; when
            // dataSource is null no Path is changed.
            UpdatePath(dataSource, "", importLocations);
            DataStore.Send(extractedConfig.ToStream());
            
            return dataSource;
        }

        /// <summary>
        /// Update the Path property of the specified location using the specified information
        /// </summary>
        /// <param name="currentLoc"></param>
        /// <param name="parentPathAndName"></param>
        /// <param name="locations"></param>
        private void UpdatePath(Location currentLoc, string parentPathAndName, IList<Location> locations, bool noChildrenIfAssetIdIsEmpty = false)
        {
            if (currentLoc == null)
            {
                return;
            }

            currentLoc.Path = parentPathAndName;
            if (noChildrenIfAssetIdIsEmpty && currentLoc.AssetId == System.Guid.Empty)
            {
                return;
            }

            foreach (Location childLoc in locations.Where(m => m.ParentId == currentLoc.Id))
            {
                // Each child's path is its parent's NameAndPath, so the path grows one level per
                // step down the ParentId chain.
                UpdatePath(childLoc, currentLoc.NameAndPath, locations, true);
            }
        }

        /// <summary>
        /// Returns false with IsOpen unchanged when there is no service or the service reports an
        /// error after Initialize; the error text is copied to source.Error.
        /// </summary>
        protected bool OpenFile(IBufferedDataRetrieval fileDataService, Database source)
        {
            if (fileDataService == null)
            {
                return false;
            }

            fileDataService.Initialize(source.DatabaseName, string.Empty);

            if (!string.IsNullOrEmpty(fileDataService.Error))
            {
                source.Error = fileDataService.Error;
                return false;
            }

            var inputRecords = fileDataService.GetConfiguration();

            //No file data at all, immediately return
            if (!inputRecords.Any())
            {
                // An empty file is marked open without touching either store or NeedsReprocessing.
                IsOpen = true;
                return true;
            }

            //File ranges for files get recorded on export or on cms app shut down of a file.  Get the latest one to check for a crash, because
            //this is a cms file and someone might want to edit it, we won't assume that they want the last hour of every asset. We want to see the entire time range, however,
            //if someone has just exported an hour of data and opens it, we don't want to show them all time, this will also get all min and max time ranges that might
            //have been put into the file for some reason
            Range<DateTime> fileOpenRange = new Range<DateTime>(DateTime.MinValue, DateTime.MaxValue);
            var fileIntervals = fileDataService.GetFileIntervals(ref Guid<IAsset>.Empty);

            // Picks the last interval whose start and end are both set.
            var timeRange = fileIntervals.LastOrDefault(x => x.Start != DateTime.MinValue && x.End != DateTime.MinValue);

            // For a normal file with an interval ending at 14:00 the window is 13:00 to 14:00.
            if (timeRange != null && !source.IsExportData)
            {
                DateTime end = timeRange.End;
                DateTime start = end.Subtract(TimeSpan.FromHours(1));
                fileOpenRange = new Range<DateTime>(start, end);
            }
            else
            {
                //We don't have time range info, open the bookmarked location if available, this is usually found in the config file and we're opening Yosemite.Client.CMS Config (.config)
                var sourceLocation = inputRecords.OfType<Location>().FirstOrDefault(loc => loc.IsBookmarkLocation);
                // Without a bookmark location both ends are MinValue, which InitializeDataStore
                // treats as no time range.
                DateTime end = sourceLocation != null ? sourceLocation.EndTime.ToUniversalTime() : DateTime.MinValue;
                DateTime start = sourceLocation != null ? sourceLocation.StartTime.ToUniversalTime() : DateTime.MinValue;

                fileOpenRange = new Range<DateTime>(start, end);

                // Export data with a bookmark ending at 10:00 and an interval ending at 12:00
                // opens at 11:00 to 12:00; if the bookmark ends later, the bookmark range is kept.
                if (timeRange != null && timeRange.End > fileOpenRange.End)
                {
                    fileOpenRange = new Range<DateTime>(timeRange.End.Subtract(TimeSpan.FromHours(1)), timeRange.End);
                }
            }

            Location root = null;

            Log.It($"File Open Init Data Store: {inputRecords.Count}", () =>
            {
                // root is assigned inside the delegate, so InitializeEventStore below gets a
                // non-null root only if Log.It has run the delegate by then.
                root = InitializeDataStore(source, inputRecords, DatabaseType.File, fileOpenRange);
                return root;
            });

            InitializeEventStore(root, fileDataService);

            var entries = fileDataService.GetInformationItems();
            // For items "a", "b", "a" there are 2 distinct values against 3 entries, so
            // reprocessing is needed; an empty list gives false.
            NeedsReprocessing = AnyDuplicateEntries(entries);
            IsOpen = true;

            return true;
        }

        private static bool AnyDuplicateEntries(IList<string> entries)
        {
            var entriesDistinct = entries.Distinct().ToList();
            var needsProcessing = entriesDistinct.Count != entries.Count;
            return needsProcessing;
        }

        public virtual bool Open(Database source)
        {
            // Always returns false here and is virtual.
            return false;
        }

        public virtual void Close()
        {
            // The stores are emptied after IsOpen is cleared, so a CheckNeedsSaving call after
            // Close returns true without prompting.
            IsOpen = false;

            CmsFileDataService?.CloseReader();
            CmsFileDataWriter?.CloseWriter();

            DataStore?.InitializeToEmptyStore();
            UserEventAndReferenceStore?.InitializeToEmptyStore();
        }
    }
}
