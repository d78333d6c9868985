/*
 * Opens a CMS file into two in-memory stores and writes user changes back to it. OpenFile closes
 * whatever was open, points the retrieval service at the file, and loads configuration records
 * into dataStore through InitializeDataStore. It then loads references and user states into
 * userEventAndReferenceStore and flags the file for reprocessing when its information item ids
 * repeat. CheckNeedsSaving runs when either store is dirty: it saves in place through UpdateFile,
 * or with reprocess it first copies the file under a new name and then saves into that copy.
 * SaveZipFile opens the writer on the retrieval service's current DatabaseName, so pointing that
 * service at another file changes where the save lands.
 */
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
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace Normevex.CoreDisplay.Files
{
    public class ProviderCommitBase : IProviderCommit
    {
        protected IStore dataStore;
        protected IStore userEventAndReferenceStore;
        protected IBufferedDataRetrieval cmsFileDataService;
        protected IBufferedDataWriter cmsFileDataWriter;
        protected IBufferService bufferService;
        /// <summary>
        /// Set by OpenFile when the file's information item ids contain a duplicate, and read
        /// through NeedsReprocessing. Close does not reset it.
        /// </summary>
        protected bool crashFileNeedsReprocessing;

        /// <summary>
        /// Set true by OpenFile once a data service exists, even if the file had no configuration
        /// records, and cleared by Close. CheckNeedsSaving does nothing while it is false.
        /// </summary>
        protected bool isOpen;

        public int MaxEvents { get; set; }

        public ProviderCommitBase()
        {
        }

        public ProviderCommitBase(
            IStore store,
            IStore eventStore,
            IBufferedDataRetrieval bufferedDataService,
            IBufferService bufferService,
            IBufferedDataWriter bufferedDataWriter)
        {
            dataStore = store;
            userEventAndReferenceStore = eventStore;
            cmsFileDataService = bufferedDataService;
            cmsFileDataWriter = bufferedDataWriter;
            this.bufferService = bufferService;
            // Only this constructor sets MaxEvents, so the parameterless constructor leaves it at
            // 0.
            MaxEvents = int.MaxValue;
        }

        public bool NeedsReprocessing
        {
            get
            {
                return crashFileNeedsReprocessing;
            }
        }

        /// <summary>
        /// Returns false when the user cancels or the save fails. It returns true when nothing is
        /// open, nothing is dirty, or another error is logged.
        /// </summary>
        public bool CheckNeedsSaving(bool prompt, bool reprocess)
        {
            var ret = true;
            try
            {
                // Both stores must be present before IsDirty is called, because IsDirty reads both
                // without a null check.
                if (isOpen && userEventAndReferenceStore.IsNotNull() && dataStore.IsNotNull())
                {
                    if (IsDirty())
                    {
                        // With reprocess set, the dirty changes go into a reformatted copy of the
                        // file instead of being saved in place.
                        if (reprocess)
                        {
                            ret = CheckUpdateFileFormat();
                        }
                        else
                        {
                            ret = CheckSaveChanges(prompt);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                exc.Log("Failed to check file save.");
            }

            return ret;
        }

        private bool CheckSaveChanges(bool prompt)
        {
            var ret = true;
            try
            {
                var questionResult = MessageBoxResult.No;
                if (prompt)
                {
                    // UI.Update runs the dialog through the UI dispatcher, and the lambda stores
                    // the user's choice in questionResult. When prompt is false the dialog is
                    // skipped and questionResult stays No.
                    UI.Update(() => questionResult = MessageBox.Show(UI.MainControl as Window, "SaveAttributeChangesQuestion".Translate(), "UnsavedChanges".Translate(), MessageBoxButton.YesNoCancel), "", DispatcherPriority.Normal);
                }
                // Without a prompt the changes are always saved. No ends with nothing saved, and
                // Cancel or a failed save returns false so the caller can stop.
                if (!prompt || questionResult == MessageBoxResult.Yes)
                {
                    UpdateFile();
                }
                else if (questionResult == MessageBoxResult.Cancel)
                {
                    ret = false;
                }
            }
            catch (Exception exc)
            {
                exc.Log("Failed to save changes");
                // SaveZipFile rethrows after logging, so a failed write ends here and the caller
                // gets false.
                ret = false;
            }

            return ret;
        }

        protected virtual bool CheckUpdateFileFormat()
        {
            return PromptUpdateFileFormat(cmsFileDataService);
        }

        protected bool PromptUpdateFileFormat(IBufferedDataRetrieval dataService)
        {
            var ret = true;
            try
            {
                if (dataService.IsNotNull())
                {
                    var questionResult = MessageBoxResult.No;
                    // Yes leads to a save dialog and a reprocessed copy. No leaves the file as it
                    // is and returns true. Cancel returns false.
                    UI.Update(() => questionResult = MessageBox.Show(UI.MainControl as Window, "CrashFileIsCorrupt_SaveAsQuestion".Translate(), "UpdateCMSFormat".Translate(), MessageBoxButton.YesNoCancel), "", DispatcherPriority.Normal);
                    if (questionResult == MessageBoxResult.Yes)
                    {
                        var fileName = string.Empty;
                        fileName = UI.ShowSaveDialog("UpdateCMSFormat".Translate(), "ExportDataFileFormat".Translate(), true, "");

                        // An empty name from the dialog skips the copy, and the method still
                        // returns true.
                        if (fileName != string.Empty)
                        {
                            var UIState = UI.Busy(true);
                            try
                            {
                                // The writer first writes the whole open file under the new name.
                                // Only when that write reports success do the dirty stores get
                                // saved into the copy.
                                ret = ReprocessFile(fileName);
                                if (ret)
                                {
                                    var currentFile = dataService.DatabaseName;
                                    //We need to close the read file as we currently have it open
                                    dataService.Initialize(fileName, string.Empty);

                                    try
                                    {
                                        UpdateFile();
                                    }
                                    finally
                                    {
                                        //Force close the saved write file
                                        dataService.Initialize(currentFile, string.Empty);
                                    }
                                }
                            }
                            catch (Exception exc)
                            {
                                // Any failure in the copy or the save turns the result false and
                                // raises a notification. The finally block then clears the busy
                                // state with the UIState value saved above.
                                exc.Log(exc.Message);
                                Log.AtError("Save Failed");
                                ret = false;
                                UI.Notifier.Notify = "Save Failed";
                            }
                            finally
                            {
                                UI.NotBusy(UIState, true);
                            }
                        }
                    }
                    else if (questionResult == MessageBoxResult.Cancel)
                    {
                        ret = false;
                    }
                }
            }
            catch (Exception exc)
            {
                // Errors outside the inner block, such as a failed dialog, are only logged, so ret
                // keeps its current value, normally true.
                exc.Log("Failed to update file format");
            }
            return ret;
        }

        public bool IsDirty()
        {
            return userEventAndReferenceStore.IsDirty || dataStore.IsDirty;
        }
        protected virtual void UpdateFile()
        {
            SaveZipFile(dataStore, userEventAndReferenceStore);
        }
        /// <summary>
        /// Returns false when no writer is set, so PromptUpdateFileFormat then skips the save and
        /// returns false.
        /// </summary>
        protected bool ReprocessFile(string newFileName)
        {
            var ret = false;
            if (cmsFileDataWriter.IsNotNull())
            {
                ret = cmsFileDataWriter.SaveFile(newFileName);
            }
            return ret;
        }

        private void SaveZipFile(IStore configStore, IStore eventStore)
        {
            try
            {
                if (cmsFileDataWriter.IsNotNull())
                {
                    //Initialize the writer
                    cmsFileDataWriter.Initialize(cmsFileDataService.DatabaseName);

                    if (configStore.IsNotNull() && configStore.IsDirty)
                    {
                        //Get the entire store and buffer it...
                        var records = configStore.Retrieve().ToObjects<Record>();
                        bufferService.SetConfig(records.ToStream());
                        bufferService.FlushConfig(new List<IBufferedDataWriter>() { cmsFileDataWriter });
                        configStore.IsDirty = false;
                    }
                    if (eventStore.IsNotNull() && eventStore.IsDirty)
                    {
                        //Get the entire store and buffer it...
                        var references = eventStore.All(new ReferenceData()).ToList().ConvertAll(rd => (Record)rd);
                        var events = eventStore.All(new CmsEventRecordView())
                            .Where(ev => ev.EventType == EventType.UserDefinedState)
                            .ToList()
                            .ConvertAll(rd => (Record)rd);

                        //We need to run this through the buffer service.
                        //If/When the buffer service grows, we'll want to know that events
                        //and references are being logged as well.
                        bufferService.BufferData(references, false, false, false);
                        bufferService.BufferData(events, true, false, false);
                        bufferService.FlushType(CrashFileTypes.UserGenerated, new List<IBufferedDataWriter>() { cmsFileDataWriter });

                        // The flags are cleared one store at a time. If the event flush throws
                        // after the configuration flush succeeded, the configuration store is
                        // already marked clean.
                        eventStore.IsDirty = false;
                    }

                    cmsFileDataWriter.CloseWriter();
                }
            }
            catch (Exception exc)
            {
                exc.Log("Failed to update cms file");
                UI.Update(() => UI.Notifier.Notify = "Failed to save CMS file", "", DispatcherPriority.Normal);
                // Rethrowing lets CheckSaveChanges and PromptUpdateFileFormat report the failure
                // as false.
                throw;
            }
        }
        protected void InitializeEventStore(Location root, IBufferedDataRetrieval dataRetrievalService)
        {
            try
            {
                // The store is emptied first, so if reading fails and the error is only logged,
                // the store stays empty and no earlier data remains.
                userEventAndReferenceStore.InitializeToEmptyStore();
                IList<Record> records = new List<Record>();

                //Get references and states
                var cmsEvents = dataRetrievalService.GetValues(CrashFileTypes.UserGenerated, new List<CacheId>() { CacheId.Empty }, DateTime.MinValue, DateTime.MaxValue, int.MaxValue, DataRetrievalAlgorithm.Recorded, new System.Threading.CancellationTokenSource());

                // A running OR of the flag bits already used by root-level references, where
                // ParentId is empty. Each later root reference keeps only the bits no earlier one
                // has claimed.
                uint referenceFlagBanks = 0U;

                var actualRefCount = 0;
                var actualStateCount = 0;
                //Add all states to store
                foreach (var mev in cmsEvents)
                {
                    foreach (var normevexValue in mev.Points)
                    {
                        //allocate to correct banks...
                        if (normevexValue.Description is ReferenceData)
                        {
                            actualRefCount++;
                            var reference = (ReferenceData)normevexValue.Description;
                            if (reference.IsNotNull())
                            {
                                // Only root-level references go through bank allocation, and only
                                // when a root location exists. The two tagged shot time flags are
                                // always removed first.
                                if (root.IsNotNull() && reference.ParentId == Guid.Empty)
                                {
                                    reference.Flags = reference.Flags.RemoveFlag(TimeSources.TaggedShotStartTimeItem);
                                    reference.Flags = reference.Flags.RemoveFlag(TimeSources.TaggedShotEndTimeItem);

                                    if ((reference.Flags & referenceFlagBanks) > 0)
                                    {
                                        // Example: a first reference with flags 0b0110 leaves the
                                        // banks at 0b0110. A second with 0b0011 overlaps on
                                        // 0b0010, so it keeps only 0b0001, and the banks become
                                        // 0b0111.
                                        reference.Flags &= ~(int)referenceFlagBanks;
                                    }

                                    referenceFlagBanks |= (uint)reference.Flags;
                                }

                                records.Add(reference);
                            }
                        }
                        else if (normevexValue.Description is CmsEventRecordView)
                        {
                            actualStateCount++;
                            var state = normevexValue.Description as CmsEventRecordView;
                            records.Append(state.GetItems());
                        }
                    }
                }

                // The reference and state counts count source items, while records.Count is the
                // number of records actually collected for the store.
                Log.AtInfo($"Connection contains: {actualRefCount} references and {actualStateCount} user events (states) for a total of {records.Count} records");
                // The collected records are committed to the emptied store in a single Transaction
                // call.
                userEventAndReferenceStore.Transaction(records, new List<Record>(), new List<Record>());
                Log.AtInfo("User events and references have been updated...");
            }
            catch (Exception exc)
            {
                exc.Log("Failed to initialize file event store");
            }
        }
        protected Location InitializeDataStore(Database source, IList<Record> input_records, DatabaseType dbType, Range<DateTime> timeRange)
        {
            // Module information records are dropped before the configuration is extracted.
            var strippedRecords = input_records.Where(r => !(r is ModuleInformation)).ToList();

            ISetpointConfigExtractor extractor = new SetpointConfigExtractor();
            var configRecords = extractor.ExtractGenericConfig(strippedRecords);

            // The cast keeps references to the same Location objects that configRecords holds, so
            // the edits below change the records later sent to dataStore.
            var locations = configRecords.Where(r => r is Location).Select(r => r as Location).ToList();

            locations.Each(loc => loc.IsSelected = false);

            //Update the source information
            locations.Each(loc =>
            {
                loc.Database = source.DatabaseName;
                loc.Server = source.ServerName;
                loc.ConnectionString = source.ConnectionString;
                // Example: domain "CORP" and user "ops" give the remote user name CORP\ops.
                loc.RemoteUserName = source.DomainName + @"\" + source.UserName;
                loc.DBType = dbType;
            });

            Location root = locations.FirstOrDefault(l => l.IsBookmarkLocation);

            // The File-type location becomes the store's root. It can be null, and then no paths
            // are set and null is returned.
            Location savedRoot = locations.FirstOrDefault(l => l.AssetType == NormevexAFElementType.File);
            if (savedRoot.IsNotNull())
            {
                // Callers pass MinValue to MaxValue when no time span is known, and in that case
                // the root's time range is left unchanged.
                if (timeRange.Start != DateTime.MinValue && timeRange.Start != DateTime.MaxValue &&
                    timeRange.End != DateTime.MinValue && timeRange.End != DateTime.MaxValue)
                {
                    CoreConfigurationHelper.UpdateRootLocation(savedRoot, timeRange.Start, timeRange.End);
                }

                if (root.IsNotNull())
                {
                    // Bookmark settings from the location previously marked as bookmark are copied
                    // onto the file root, which then becomes the bookmark location itself.
                    savedRoot.BookmarkId = root.BookmarkId;
                    savedRoot.Arguments = root.Arguments;
                    savedRoot.IsAutoScaled = root.IsAutoScaled;
                    savedRoot.IsSelected = root.IsSelected;
                    savedRoot.Types = root.Types;
                    savedRoot.UserName = root.UserName;
                }
                savedRoot.IsBookmarkLocation = true;
            }

            UpdatePath(savedRoot, string.Empty, locations);

            // The whole extracted configuration is sent, including the location edits above, so
            // this must follow the path update.
            dataStore.Send(configRecords.ToStream());

            return savedRoot;
        }

        private void UpdatePath(Location currentLoc, string parentPathAndName, IList<Location> locations, bool noChildrenIfAssetIdIsEmpty = false)
        {
            if (currentLoc.IsNotNull())
            {
                // The root gets an empty path, and each child gets its parent's NameAndPath, built
                // while walking down the tree.
                currentLoc.Path = parentPathAndName;

                // Below the root, a location with an empty AssetId stops the walk. Otherwise every
                // location whose ParentId is empty would be treated as its child.
                if (!noChildrenIfAssetIdIsEmpty || currentLoc.AssetId != Guid.Empty)
                {
                    var children = locations.Where(loc => loc.ParentId == currentLoc.AssetId);

                    foreach (var child in children)
                    {
                        UpdatePath(child, currentLoc.NameAndPath, locations, true);
                    }
                }
            }
        }

        protected virtual bool OpenFile(IBufferedDataRetrieval fileDataService, Database source)
        {
            IList<Record> inputRecords;
            var ret = false;
            //Close any open...
            if (fileDataService.IsNotNull())
            {
                // Close empties both stores and shuts the reader and writer before the service is
                // pointed at the new file.
                Close();
                fileDataService.Initialize(source.DatabaseName, string.Empty);

                inputRecords = fileDataService.GetConfiguration();
                if (inputRecords.Count() > 0)
                {
                    Range<DateTime> fileOpenRange = new Range<DateTime>(DateTime.MinValue, DateTime.MaxValue);

                    var intervals = fileDataService.GetFileIntervals(Guid<IAsset>.Empty);
                    if (intervals.Any())
                    {
                        DateTime end = intervals.Last().End;

                        // When the file has recorded intervals, the opening range is the last hour
                        // before the last interval ends. Example: a last interval ending at 12:00
                        // gives 11:00 to 12:00.
                        var start = end.Subtract(new TimeSpan(1, 0, 0));

                        fileOpenRange = new Range<DateTime>(start, end);
                    }
                    else
                    {
                        // With no intervals, the range comes from the saved bookmark location. If
                        // none exists, the full MinValue to MaxValue range stays, and the root
                        // time is then left alone.
                        var root = inputRecords.FirstOrDefault(rec => rec is Location && (rec as Location).IsBookmarkLocation) as Location;

                        if (root.IsNotNull())
                        {
                            fileOpenRange = new Range<DateTime>(root.StartTime, root.EndTime);
                        }
                    }

                    Location storeRoot = null;

                    // Log.It runs the data store initialization and captures the root it returns,
                    // which the event store then uses for reference flag banking.
                    Log.It("File Open Init Data Store: " + inputRecords.Count, () => storeRoot = InitializeDataStore(source, inputRecords, DatabaseType.File, fileOpenRange));
                    InitializeEventStore(storeRoot, fileDataService);
                    var informationItemIds = fileDataService.GetInformationItems();
                    crashFileNeedsReprocessing = AnyDuplicateEntries(informationItemIds);
                }
                isOpen = true;
                ret = true;
            }
            return ret;
        }

        protected bool AnyDuplicateEntries(IList<string> entries)
        {
            var ret = false;
            var distinct = entries.Distinct().ToList();
            // Example: ids a, b, a give 2 distinct entries against 3, so the result is true. An
            // empty list gives false.
            ret = distinct.Count != entries.Count;
            return ret;
        }
        public virtual bool Open(Database source)
        {
            // The base class opens nothing and reports failure. OpenFile holds the shared opening
            // steps.
            return false;
        }
        public virtual void Close()
        {
            // Each resource is checked for null separately, so Close also works on an instance
            // built with the parameterless constructor.
            isOpen = false;
            if (cmsFileDataService.IsNotNull())
            {
                cmsFileDataService.CloseReader();
            }
            if (cmsFileDataWriter.IsNotNull())
            {
                cmsFileDataWriter.CloseWriter();
            }
            if (dataStore.IsNotNull())
            {
                dataStore.InitializeToEmptyStore();
            }
            if (userEventAndReferenceStore.IsNotNull())
            {
                userEventAndReferenceStore.InitializeToEmptyStore();
            }
        }
    }
}
