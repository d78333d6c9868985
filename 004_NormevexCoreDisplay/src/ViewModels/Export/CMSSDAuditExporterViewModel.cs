/*
 * Copies CMS data from a remote connection into a chosen folder, driven by two commands that are
 * enabled only while a remote database with a file-transfer proxy is open. Either command passes a
 * folder string to ExecuteInner. ExecuteInner captures each source time service's current time and
 * mode in a new TimeAndModeService, calls Export, then disposes those copies. Export runs inside a
 * progress dialog. It copies bulk files of each CrashFileTypes value within the process time
 * range, then files under each instance's Configuration folder, then writes an empty proto range
 * file and an empty CMSDB-extension file per instance. Every destination path passes through
 * GetPathInsideFolder, and every progress change goes through UI.Update.
 */
using Normevex.CoreDisplay.Plots;

namespace Normevex.CoreDisplay.ViewModels.Export
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Windows.Input;
    using Normevex.Core;
    using Normevex.Core.Client;
    using Normevex.Core.Client.Helpers;
    using Normevex.Core.DataTranslator;
    using Normevex.Core.Domain;
    using Normevex.Core.Domain.CMS;
    using Normevex.Core.Extensions;
    using Normevex.Core.Interfaces;
    using Normevex.Core.Service;
    using Normevex.CoreDisplay.Interfaces;

    /// <summary>Defines the <see cref="CMSSDAuditExporterViewModel" /> Class.</summary>
    public class CMSSDAuditExporterViewModel : ViewModel<Location>, IDataExport
    {
        /// <summary>Defines the auditstore.</summary>
        protected IStore auditStore;

        /// <summary>Defines the auditService.</summary>
        protected IAuditService auditService;

        /// <summary>Defines the eventDataService.</summary>
        protected IEventDataService eventDataService;

        /// <summary>Defines the transientService.</summary>
        protected ITransientDetection transientService;

        /// <summary>Defines the fileTransferConnector.</summary>
        protected IRemoteFileTransferConnector fileTransferConnector;

        /// <summary>Defines the dataConnector.</summary>
        protected IRemoteConnector dataConnector;

        /// <summary>Defines the isExporting.</summary>
        protected bool isExporting;

        /// <summary>Defines the canExecute.</summary>
        protected bool canExecute;

        /// <summary>Defines the sourceTimeServiceList.</summary>
        protected IList<ITimeService> sourceTimeServiceList;

        /// <summary>Defines the provider.</summary>
        protected IProvider provider;

        /// <summary>Defines the providerEvents.</summary>
        protected IProviderEvents providerEvents;

        /// <summary>Defines the progressViewModel.</summary>
        protected Progress progressViewModel;

        /// <summary>Defines the cancellationToken.</summary>
        protected CancellationTokenSource cancellationToken;

        /// <summary>Defines the fileNameTimeHelper.</summary>
        protected IFileTimeHelper fileNameTimeHelper;

        /// <summary>Defines the ExportCommand.</summary>
        public DelegateCommand<object> ExportCommand;

        /// <summary>Defines the DebugExportCommand.</summary>
        public DelegateCommand<object> DebugExportCommand;

        /// <summary>
        /// Initializes a new instance of the <see cref="CMSSDAuditExporterViewModel"/> class.
        /// </summary>
        /// <param name="auditStore">The auditStore<see cref="IStore"/></param>
        /// <param name="locationStore">The locationStore<see cref="IStore"/></param>
        /// <param name="provider">The provider<see cref="IProvider"/></param>
        /// <param name="providerEvents">The providerEvents<see cref="IProviderEvents"/></param>
        /// <param name="auditService">The auditService<see cref="IAuditService"/></param>
        /// <param name="eventService">The eventService<see cref="IEventDataService"/></param>
        /// <param name="transientService">The transientService<see cref="ITransientDetection"/></param>
        /// <param name="fileTransferConnector">The fileTransferConnector<see cref="IRemoteFileTransferConnector"/></param>
        /// <param name="dataConnector">The dataConnector<see cref="IRemoteConnector"/></param>
        /// <param name="timeServiceList">The timeServiceList<see cref="IEnumerable{ITimeService}"/></param>
        /// <param name="fileTimeHelper">The fileTimeHelper<see cref="IFileTimeHelper"/></param>
        /// <param name="nameId">The nameId<see cref="string"/></param>
        public CMSSDAuditExporterViewModel(IStore auditStore,
                                            IStore locationStore,
                                            IProvider provider,
                                            IProviderEvents providerEvents,
                                            IAuditService auditService,
                                            IEventDataService eventService,
                                            ITransientDetection transientService,
                                            IRemoteFileTransferConnector fileTransferConnector,
                                            IRemoteConnector dataConnector,
                                            IEnumerable<ITimeService> timeServiceList,
                                            IFileTimeHelper fileTimeHelper,
                                            string nameId)
            : base(nameId, locationStore)
        {
            // Stores the services the export needs; locationStore goes to the base class and is
            // read back as Store in GetExportRoots.
            this.auditService = auditService;
            this.eventDataService = eventService;
            this.transientService = transientService;
            this.fileTransferConnector = fileTransferConnector;
            this.dataConnector = dataConnector;
            // ToList enumerates the caller's sequence once here, so ExecuteInner iterates a fixed
            // list; a null timeServiceList throws at this point.
            this.sourceTimeServiceList = timeServiceList.ToList();
            this.auditStore = auditStore;
            this.provider = provider;
            this.providerEvents = providerEvents;
            this.fileNameTimeHelper = fileTimeHelper;

            // Both commands can run only while canExecute is true and no export is in progress.
            // canExecute changes only in the database event handlers below, so both commands stay
            // disabled until a remote database initializes.
            this.ExportCommand = new DelegateCommand<object>(
                o => this.canExecute ? !this.IsExporting : false,
                o => this.ExecuteExportCMS(o));
            // The debug command shares the same CanExecute rule; its execute path differs only in
            // ignoring a null parameter.
            this.DebugExportCommand = new DelegateCommand<object>(
                o => this.canExecute ? !this.IsExporting : false,
                o => this.ExecuteDebugExportCMS(o));

            // With no provider events, the handlers are never attached, canExecute stays false and
            // neither command can execute.
            if (this.providerEvents.IsNotNull())
            {
                this.providerEvents.DatabaseClosedEvent += this.providerEvents_DatabaseClosedEvent;
                this.providerEvents.DatabaseInitializedEvent += this.providerEvents_DatabaseInitializedEvent;
            }

            // Export replaces this instance with a fresh Progress on every run; the cancel
            // callback reads cancellationToken only when invoked, and the export action assigns
            // that token when it starts.
            this.progressViewModel = new Progress(
                "ExportProgress",
                () => this.cancellationToken.Cancel(),
                () => UI.Update(() => UI.CloseDialog<IProgressViewer>(false), "", System.Windows.Threading.DispatcherPriority.Normal),
                null);
        }

        /// <summary>
        /// Gets or sets a value indicating whether IsAuditOnly.
        /// </summary>
        public bool IsAuditOnly { get; set; }

        /// <summary>
        /// Gets or sets the audit target waveform per hour tolerance percent
        /// </summary>
        public float AuditTargetWaveformPerHourTolerancePercent { get; set; }

        /// <summary>
        /// Gets a value indicating whether IsExporting.
        /// </summary>
        public bool IsExporting => this.isExporting;

        /// <summary>Defines the isClosed.</summary>
        protected bool isClosed = true;

        /// <summary>The ExecuteDebugExportCMS, exports to the given location.</summary>
        /// <param name="fileName">The fileName<see cref="object"/></param>
        protected virtual void ExecuteDebugExportCMS(object fileName)
        {
             // A null parameter does nothing; any other object is turned into a path with ToString
             // and follows the same path as the regular export.
             if (fileName.IsNotNull())
             {
                this.ExecuteInner(fileName.ToString());
            }
        }

        /// <summary>The GetExportDialogTitle.</summary>
        /// <returns>The <see cref="string"/>.</returns>
        protected virtual string GetExportDialogTitle() => "SaveBulkFileTransfer".Translate();

        /// <summary>The GetExportTypeFileFormat.</summary>
        /// <returns>The <see cref="string"/>.</returns>
        protected virtual string GetExportTypeFileFormat() => "BulkFileTransferDataFileFormat".Translate();

        /// <summary>The ExecuteExportCMS, user selected an input folder.</summary>
        /// <param name="folder_name">The folder_name<see cref="object"/></param>
        protected virtual void ExecuteExportCMS(object folder_name)
        {
            // Coalesce maps a null parameter to an empty string, which ExecuteInner ignores, so a
            // null parameter produces no export.
            var folder = folder_name.Coalesce(f => f.ToString(), "");
            this.ExecuteInner(folder);
        }

        /// <summary>The ExecuteInner.</summary>
        /// <param name="folder">The folder<see cref="string"/></param>
        private void ExecuteInner(string folder)
        {
            // A null or empty folder skips everything: no roots are gathered and no time services
            // are created.
            if (folder.IsNotNullOrEmpty())
            {
                // Get export roots and time service list
                IList<Location> exportRoots = this.GetExportRoots();

                // Each copy has the same TimeSourceId as its source but no poller, grouping or
                // parent, and it is given the source's time and mode as read right now.
                var exportTimeServiceList = new List<ITimeService>();
                this.sourceTimeServiceList.Each(ts =>
                {
                    ITimeService exportTimeService = new TimeAndModeService(
                        ts.TimeSourceId,
                        this.provider,
                        this.providerEvents,
                        null,       // Poller
                        null,       // LocationGrouping
                        null,       // ParentTimeService
                        "Export Time Source " + ts.TimeSourceId.ToString(),  // Name
                        null);      // DataTime

                    // GetTime returns three items that are passed in order to SetTimeAndMode;
                    // Export later reads Item2 as a range with Start and End.
                    var tts = ts.GetTime(CacheId.Empty);
                    exportTimeService.SetTimeAndMode(tts.Item1, tts.Item2, tts.Item3);

                    exportTimeServiceList.Add(exportTimeService);
                });

                // Export receives the copies, and it looks among them for the Process source to
                // bound the date range.
                this.Export(exportRoots, exportTimeServiceList, folder);

                // Each element is a TimeAndModeService created above and is disposed through
                // IDisposable once Export returns.
                exportTimeServiceList.Each(ts => ((IDisposable)ts).Dispose());
            }
        }

        /// <summary>The GetExportRoots.</summary>
        protected virtual IList<Location> GetExportRoots()
        {
            // Export uses the roots only to require at least one location, so an empty selection
            // copies nothing but still shows the progress dialog and its completion message.
            var factoryLocations = AggregateFactory.GetSelectedLocationsDescendants(this.Store, this.provider, false);
            return factoryLocations.PlotLocations.Clone<Location>().Cast<Location>().ToList();
        }

        /// <summary>The providerEvents_DatabaseInitializedEvent.</summary>
        private void providerEvents_DatabaseInitializedEvent()
        {
            // A database that was never closed is closed first, so canExecute and isClosed are
            // reset before the new connection is checked.
            if (!this.isClosed)
            {
                this.providerEvents_DatabaseClosedEvent();
            }

            // isClosed and canExecute move together: the commands are enabled only while a REMOTE
            // database with a file-transfer proxy is open, and any other connection leaves them
            // disabled.
            ConnectionType type = this.provider.ConnectionType;
            if (type == ConnectionType.REMOTE && this.fileTransferConnector.FileTransferProxy != null)
            {
                this.isClosed = false;
                this.canExecute = true;

                // InvalidateRequerySuggested makes WPF re-run the commands' CanExecute delegates
                // so their enabled state follows canExecute; it is queued through UI.BeginUpdate.
                UI.BeginUpdate(() => CommandManager.InvalidateRequerySuggested(), System.Windows.Threading.DispatcherPriority.Normal, "");
            }
        }

        /// <summary>The providerEvents_DatabaseClosedEvent.</summary>
        private void providerEvents_DatabaseClosedEvent()
        {
            try
            {
                // Only an open database needs its commands disabled; a repeated close event skips
                // the requery.
                if (!this.isClosed)
                {
                    this.canExecute = false;

                    UI.BeginUpdate(() => CommandManager.InvalidateRequerySuggested(), System.Windows.Threading.DispatcherPriority.Normal, "");
                }
            }
            catch (Exception e)
            {
                // Failures are logged and swallowed so that isClosed is still set below.
                e.Log("Failed to close AF Exporter View Model");
            }

            this.isClosed = true;
        }

        /// <summary>The Export.</summary>
        /// <param name="roots">The roots<see cref="IList{Location}"/></param>
        /// <param name="timeSourceList">The timeSource<see cref="IList{ITimeService}"/></param>
        /// <param name="destinationFolder">The destinationFolder<see cref="string"/></param>
        public void Export(IList<Location> roots, IList<ITimeService> timeSourceList, string destinationFolder)
        {
            // Each run gets its own Progress, whose only callback cancels the current token;
            // unlike the constructor's instance, it has no close callback.
            this.progressViewModel = new Progress(
                "ExportProgress",
                () => { this.cancellationToken.Cancel(); },
                null,
                null);

            // Counts start at zero; the action sets the real TotalSteps once it knows how many
            // crash types and data roots there are.
            this.progressViewModel.TotalSteps = 0;
            this.progressViewModel.Percent = 0;
            this.progressViewModel.ResetStep();
            this.progressViewModel.Message = "Export...";
            this.progressViewModel.ProgressType = "ExportProgress";
            this.progressViewModel.CancelEnabled = true;
            this.progressViewModel.CloseEnabled = false;

            // The action creates its own CancellationTokenSource, so every run starts uncancelled
            // whatever happened in the previous one.
            Action action = () =>
            {
                UI.Notifier.Notify = string.Empty;
                bool hasErrors = false;
                string errorReason = string.Empty;
                this.cancellationToken = new CancellationTokenSource();
                try
                {
                    // If either proxy is missing or there are no roots, nothing is copied, no
                    // exception is raised, and the finally block still reports ExportComplete.
                    if (this.fileTransferConnector.FileTransferProxy != null &&
                        this.dataConnector.DataProxy != null &&
                        roots.IsNotNull() && roots.Count > 0)
                    {
                        string destDir = string.Empty;
                        // Configuration is the only data root; each instance name is combined with
                        // it to form a remote folder.
                        var dataRootsCMS = new List<string> { "Configuration" };
                        var crashFileTypeCMS = new List<CrashFileTypes>();
                        // Every CrashFileTypes value is exported, in the order Enum.GetValues
                        // returns them, which is by underlying value.
                        foreach (var crashFileType in Enum.GetValues(typeof(CrashFileTypes)))
                        {
                            crashFileTypeCMS.Add((CrashFileTypes)crashFileType);
                        }

                        // One step per crash type, one per data root and one more for the final
                        // message; with 5 crash types the total is 5 + 1 + 1 = 7.
                        this.progressViewModel.TotalSteps = crashFileTypeCMS.Count + dataRootsCMS.Count + 1;

                        var transferCMS = this.fileTransferConnector.FileTransferProxy;
                        // Each information item is used as an instance name: a prefix for the
                        // Configuration listing and the base name of the files written at the end.
                        IList<string> instanceNames = this.dataConnector.DataProxy.GetInformationItems();

                        // Without a Process source the range stays DateTime.MinValue to
                        // DateTime.MaxValue, so the crash-file queries are unbounded in practice.
                        var ts = timeSourceList.FirstOrDefault(t => t.TimeSourceId == TimeSources.Process);
                        var io = new Range<DateTime>(DateTime.MinValue, DateTime.MaxValue);
                        if (ts.IsNotNull())
                        {
                            var tto = ts.GetTime(CacheId.Empty);
                            // Start and End are converted to UTC before they reach the transfer
                            // calls and the file-time helper.
                            io = new Range<DateTime>(tto.Item2.Start.ToUniversalTime(), tto.Item2.End.ToUniversalTime());
                        }

                        foreach (CrashFileTypes type in crashFileTypeCMS)
                        {
                            // Cancellation is checked before each type, file, data root and
                            // instance, so a cancel takes effect after the file being written
                            // finishes.
                            if (this.cancellationToken.IsCancellationRequested)
                            {
                                break;
                            }

                            var taskDescriptionCMS = string.Concat("Exporting", type).Translate();
                            // Each crash type advances the overall step; its message key is
                            // Exporting followed by the enum name.
                            this.SetNextTask(this.progressViewModel, taskDescriptionCMS);

                            // The count serves only as the denominator of this step's percentage;
                            // the files themselves come from the GetFiles enumeration below.
                            int totalNumOfFilesCMS = transferCMS.GetBulkFileCount(type, Guid.Empty, io.Start, io.End);
                            int currentNumOfFilesCMS = 0;

                            foreach (var bulkFileCMS in transferCMS.GetFiles(type, Guid.Empty, io.Start, io.End))
                            {
                                if (this.cancellationToken.IsCancellationRequested)
                                {
                                    break;
                                }

                                // RelativeFileName comes from the remote side, so
                                // GetPathInsideFolder throws if it resolves outside
                                // destinationFolder, and the general catch below reports that as
                                // an unknown failure.
                                string fileName = GetPathInsideFolder(destinationFolder, bulkFileCMS.RelativeFileName);

                                destDir = Path.GetDirectoryName(fileName);
                                // CreateDirectory does nothing when the directory already exists,
                                // so nested relative paths are created on demand.
                                Directory.CreateDirectory(destDir);
                                // File.Create overwrites any existing file of the same name.
                                using (var fileStream = File.Create(fileName))
                                {
                                    bulkFileCMS.FileContent.CopyTo(fileStream);
                                }

                                // The pre-increment counts this file before dividing: with 4 files
                                // the values are 25, 50, 75 and 100, shown as 25.0% and so on.
                                float percenctCMS = ((float)++currentNumOfFilesCMS / totalNumOfFilesCMS) * 100;
                                this.UpdateTaskProgress(percenctCMS, taskDescriptionCMS, $"{percenctCMS:0.0}%");
                            }
                        }

                        foreach (string dataRoot in dataRootsCMS)
                        {
                            if (this.cancellationToken.IsCancellationRequested)
                            {
                                break;
                            }

                            // Each instance gets its own progress step and its own file listing.
                            foreach (string instance in instanceNames)
                            {
                                if (this.cancellationToken.IsCancellationRequested)
                                {
                                    break;
                                }

                                // For an instance named A, the listing root is A followed by the
                                // separator and Configuration.
                                var pathRootCMS = Path.Combine(instance, dataRoot);
                                var taskDescriptionCMS = ("Exporting" + dataRoot).Translate();
                                this.SetNextTask(this.progressViewModel, taskDescriptionCMS);

                                int totalNumOfFilesCMS = transferCMS.GetBulkFileListCount(pathRootCMS);
                                int currentNumOfFilesCMS = 0;

                                foreach (var pathCMS in transferCMS.GetFileList(pathRootCMS))
                                {
                                    if (this.cancellationToken.IsCancellationRequested)
                                    {
                                        break;
                                    }

                                    // Data files are listed by path first and then fetched one at
                                    // a time, whereas crash files arrive with their content from
                                    // GetFiles.
                                    CMSFileContent file = transferCMS.GetFile(pathCMS);

                                    string fileName = GetPathInsideFolder(destinationFolder, file.RelativeFileName);
                                    destDir = Path.GetDirectoryName(fileName);
                                    Directory.CreateDirectory(destDir);
                                    using (var fileStream = File.Create(fileName))
                                    {
                                        file.FileContent.CopyTo(fileStream);
                                    }

                                    float percenctCMS = ((float)++currentNumOfFilesCMS / totalNumOfFilesCMS) * 100;
                                    this.UpdateTaskProgress(percenctCMS, taskDescriptionCMS, $"{percenctCMS:0.0}%");
                                }
                            }
                        }
                        // export proto cmsdb and cmstsdat files
                        if (!this.cancellationToken.IsCancellationRequested)
                        {
                            // This runs only when nothing was cancelled; the UTC range ends become
                            // file-time ids that name the proto file.
                            IFileTimeId startFileTime = this.fileNameTimeHelper.GetFileTime(io.Start);
                            IFileTimeId endFileTime = this.fileNameTimeHelper.GetFileTime(io.End);

                            // The proto name combines the start and end ids with the fast-trend
                            // range folder and extension, and the same relative name is used under
                            // every instance.
                            string ioProto = MediaBase.GetProtoFileName(new List<IFileTimeId> { startFileTime, endFileTime },
                                                                     MediaBase.FastTrendRangeFolder,
                                                                     string.Empty,
                                                                     MediaBase.FastTrendRangeFileExtension,
                                                                     false);
                            foreach (var instanceName in instanceNames)
                            {
                                // instanceName and ioProto are separate parts, so the file lands
                                // under destinationFolder, then the instance, then the proto path.
                                string fileName = GetPathInsideFolder(destinationFolder, instanceName, ioProto);
                                string directory = Path.GetDirectoryName(fileName);
                                Directory.CreateDirectory(directory);
                                // The file is created empty; Dispose closes the handle that
                                // File.Create opened.
                                File.Create(fileName).Dispose();

                                // This file sits directly in destinationFolder, named after the
                                // instance with the CMSDB extension; the CreateDirectory call
                                // above has already created that folder as a parent.
                                var cmsfileName = GetPathInsideFolder(destinationFolder, instanceName + "." + MediaBase.CMSDBExtension);
                                File.Create(cmsfileName).Dispose();
                            }
                        }
                    }
                }
                catch (Export_DurationTooLongException dile)
                {
                    // The expected and actual day counts are formatted into the translated
                    // message; unlike other exceptions, this one is not logged.
                    errorReason = string.Format("ExportDurationTooLongException".Translate(), dile.ExpectedDays, dile.ActualDays);
                    hasErrors = true;
                }
                catch (Exception e)
                {
                    // Any other exception, such as a path outside the folder or an I/O error, is
                    // logged and reported with a generic reason.
                    errorReason = "ExportUnknownException".Translate() + " " + "ContactNormevexService".Translate();
                    e.Log(string.Format("ExportFailure".Translate(), errorReason));
                    hasErrors = true;
                }
                finally
                {
                    this.isExporting = false;

                    // The final dialog state is applied through UI.Update, using hasErrors and
                    // errorReason from this run.
                    UI.Update(
                        () =>
                        {
                            this.progressViewModel.CloseEnabled = true;
                            this.progressViewModel.CancelEnabled = false;
                            // Cancellation takes precedence, so a run that both failed and was
                            // cancelled is reported as cancelled with the bar reset to 0.
                            // Otherwise the bar is stepped until it reads 100, and then either
                            // success or the error is shown.
                            if (!this.cancellationToken.IsCancellationRequested)
                            {
                                while (this.progressViewModel.Percent < 100)
                                {
                                    this.progressViewModel.IncrementStep();
                                }

                                if (hasErrors)
                                {
                                    var errorMsg = string.Format("ExportFailure".Translate(), errorReason);
                                    this.SetNextTask(this.progressViewModel, errorMsg);
                                    this.progressViewModel.CompleteSuccess = false;
                                }
                                else
                                {
                                    this.SetNextTask(this.progressViewModel, "ExportComplete".Translate());
                                    this.progressViewModel.CompleteSuccess = true;
                                }
                            }
                            else
                            {
                                this.progressViewModel.Percent = 0;
                                this.SetNextTask(this.progressViewModel, "ExportCancelled".Translate());
                                this.progressViewModel.CompleteSuccess = false;
                            }
                        },
                        "",
                        System.Windows.Threading.DispatcherPriority.Normal);
                }
            };

            // ShowProgressForAction runs the action; which thread it runs on and when this method
            // returns are decided there.
            this.progressViewModel.ShowProgressForAction(action);
        }

        /// <summary>Combines the parts with the base folder and ensures the result lies within it.</summary>
        /// <param name="baseFolder">The baseFolder<see cref="string"/></param>
        /// <param name="parts">The parts<see cref="string[]"/></param>
        /// <returns>The <see cref="string"/>.</returns>
        private static string GetPathInsideFolder(string baseFolder, params string[] parts)
        {
            // Both paths are normalised with GetFullPath so that .. segments are resolved before
            // the prefix check; for example, base C:\out with part ..\x resolves to C:\x and is
            // rejected.
            string basePath = Path.GetFullPath(baseFolder);
            // The trailing separator keeps a sibling such as C:\out2\file from passing as inside
            // C:\out.
            string root = basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) || basePath.EndsWith(Path.AltDirectorySeparatorChar.ToString())
                ? basePath
                : basePath + Path.DirectorySeparatorChar;
            // Path.Combine drops earlier parts when a later part is rooted, so an absolute part
            // resolves on its own and passes only if it still lies under the base.
            string fullPath = Path.GetFullPath(Path.Combine(new[] { baseFolder }.Concat(parts).ToArray()));
            // The comparison ignores case, so a base of C:\Out accepts c:\out\file.
            if (!fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("File path is outside the export folder.");
            }

            return fullPath;
        }

        /// <summary>The SetNextTask.</summary>
        /// <param name="vm">The vm<see cref="Progress"/></param>
        /// <param name="taskDescription">The taskDescription<see cref="string"/></param>
        protected void SetNextTask(Progress vm, string taskDescription)
        {
            // The step count and the message change together in one dispatcher update, so the
            // dialog never shows a new message against the old step.
            UI.Update(() =>
            {
                vm.IncrementStep();
                vm.Message = taskDescription;
            }, "", System.Windows.Threading.DispatcherPriority.Normal);
        }

        /// <summary>The UpdateTaskProgress.</summary>
        /// <param name="percent">The percent<see cref="float"/></param>
        /// <param name="taskDescription">The taskDescription<see cref="string"/></param>
        /// <param name="taskProgressDescription">The taskProgressDescription<see cref="string"/></param>
        protected void UpdateTaskProgress(float percent, string taskDescription, string taskProgressDescription)
        {
            // The message shows the task and its percentage on two lines only when both strings
            // are non-empty.
            UI.Update(() =>
            {
                if (taskDescription.IsNotNullOrEmpty() && taskProgressDescription.IsNotNullOrEmpty())
                {
                    var message = new StringBuilder();
                    message.AppendLine(taskDescription);
                    message.AppendLine(taskProgressDescription);
                    this.progressViewModel.Message = message.ToString();
                }

                // PercentOfStep is always updated, as a fraction: 50 becomes 0.5.
                this.progressViewModel.PercentOfStep = percent / 100;
            }, "", System.Windows.Threading.DispatcherPriority.Normal);
        }
    }
}
