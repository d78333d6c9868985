/*
 * Exports the data of the selected locations into a file while a progress dialog shows the steps.
 * A menu entry carries ExportCommand. Running it picks a file name, either from the argument or
 * from a save dialog. ExportSync then copies the source time services, gathers the roots and calls
 * Export. Export runs an action through a Progress view model: it clears the target file,
 * initializes the writer, calls the overridable ExportAll, flushes the buffer service into the
 * writer, optionally validates, and reports success, failure or cancellation. Subclasses supply
 * the real work, step count, menu texts and dialog settings through virtual methods, and usually
 * report progress through ExportTask, SetNextTask and UpdateTaskProgress.
 */
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Domain.CMS;
using Normevex.Core.DataTranslator;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Plots;
using Normevex.Core.Interfaces;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Service;
using Normevex.Core.Extensions;
using Normevex.Core.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Input;

namespace Normevex.CoreDisplay.ViewModels.Export
{
    public class BaseExporterViewModel : ViewModel<Location>, IDataExport, IMenuProvider
    {
        /// <summary>
        /// Set only by the database event handlers; together with IsExporting it decides whether
        /// both commands can run.
        /// </summary>
        protected bool canExecute;
        protected bool isExporting;
        protected string exportFile;
        /// <summary>
        /// Holds one message per failed export task; it is cleared at the start of each Export and
        /// appended to every later progress message.
        /// </summary>
        protected IList<string> errorList = new List<string>();
        /// <summary>
        /// Starts true, so the commands stay disabled until the first database-initialized event
        /// arrives.
        /// </summary>
        protected bool isClosed = true;
        protected object _lock = new object();
        protected IProvider provider;
        protected IProviderEvents providerEvents;
        protected IBufferService bufferService;
        protected IBufferedDataWriter writer;
        protected IStore locationStore;
        protected IList<ITimeService> sourceTimeServiceList;
        /// <summary>
        /// A new source is created each time an export action starts; the progress cancel callback
        /// and every export step share it.
        /// </summary>
        protected CancellationTokenSource cancellationToken;
        protected Progress progressViewModel;

        public DelegateCommand<object> ExportCommand;
        public DelegateCommand<object> DebugExportCommand;

        public BaseExporterViewModel(IStore store, IProvider provider, IProviderEvents providerEvents, IBufferService bufferService,
            IBufferedDataWriter bufferWriter, IStore locationStore, IEnumerable<ITimeService> timeServiceList, string name)
            : base(name, store)
        {
            this.provider = provider;
            this.providerEvents = providerEvents;
            this.bufferService = bufferService;
            writer = bufferWriter;
            this.locationStore = locationStore;
            // ToList copies the sequence once here, so ExportSync later works from the services
            // present at construction.
            sourceTimeServiceList = timeServiceList.ToList();
            DoValidation = false;

            // Without provider events the commands are never enabled, because only the initialized
            // handler sets canExecute to true.
            if (this.providerEvents.IsNotNull())
            {
                this.providerEvents.DatabaseClosedEvent += providerEvents_DatabaseClosedEvent;
                this.providerEvents.DatabaseInitializedEvent += providerEvents_DatabaseInitializedEvent;
            }

            // Both commands share one guard: the database is open and no export is running. WPF
            // checks it again after InvalidateRequerySuggested.
            this.ExportCommand = new DelegateCommand<object>((d) => canExecute && !IsExporting, (d) => this.ExecuteExportCMS(d));
            this.DebugExportCommand = new DelegateCommand<object>((d) => canExecute && !IsExporting, (d) => this.ExecuteDebugExportCMS(d));
            // The cancel callback signals the token of the running export; the close callback
            // shuts the progress dialog on the UI thread.
            this.progressViewModel = new Progress(BaseKeys.ExportProgress, () => cancellationToken.Cancel(), () => UI.Update(() => UI.CloseDialog<IProgressViewer>(), "", System.Windows.Threading.DispatcherPriority.Normal));
            
        }
        /// <summary>
        /// When true, ValidateAll runs after a finished export that was not cancelled; a failed
        /// validation is only logged.
        /// </summary>
        public bool DoValidation { get; set; }

        #region Database Events
        /// <summary>
        /// If the database is reported open while already marked open, the close handler runs
        /// first, so the state is reset before the commands are enabled again.
        /// </summary>
        private void providerEvents_DatabaseInitializedEvent()
        {
            if (!isClosed)
            {
                providerEvents_DatabaseClosedEvent();
            }
            isClosed = false;
            canExecute = true;
            // Queued on the UI dispatcher so WPF re-evaluates the commands' CanExecute and
            // refreshes their enabled state.
            UI.BeginUpdate(() => { CommandManager.InvalidateRequerySuggested(); }, System.Windows.Threading.DispatcherPriority.Normal, "");
        }
        /// <summary>
        /// Only an open database disables the commands; isClosed is set at the end even if the UI
        /// call throws.
        /// </summary>
        private void providerEvents_DatabaseClosedEvent()
        {
            try
            {
                if (!isClosed)
                {
                    canExecute = false;
                    UI.BeginUpdate(() => { CommandManager.InvalidateRequerySuggested(); }, System.Windows.Threading.DispatcherPriority.Normal, "");
                }
            }
            catch (Exception e)
            {
                e.Log("Failed to close AF Exporter View Model");
            }
            isClosed = true;
        }

        public bool IsExporting
        {
            get { return isExporting; }
        }

        #endregion //Database Events

        #region Export IDataExport

        /// <summary>
        /// roots must be non-null, because its Count is read for the log line before the action
        /// runs.
        /// </summary>
        public void Export(IList<Location> roots, IList<ITimeService> timeSourceList, string destinationFile)
        {
            Log.AtInfo("Export procedure: " + destinationFile + " Root count: " + roots.Count);
            this.errorList.Clear();
            // Each export gets a fresh Progress with zero steps and zero percent, cancel enabled
            // and close disabled until the finally block swaps them.
            progressViewModel = new Progress(BaseKeys.ExportProgress, () => { cancellationToken.Cancel(); });
            progressViewModel.TotalSteps = 0;
            progressViewModel.Percent = 0;
            progressViewModel.ResetStep();
            progressViewModel.Message = "Export...";
            progressViewModel.ProgressType = BaseKeys.ExportProgress;
            progressViewModel.CancelEnabled = true;
            progressViewModel.CloseEnabled = false;

            Action progressAction = () =>
                {
                    UI.Notifier.Notify = string.Empty;

                    Boolean hasErrors = false;
                    string errorReason = string.Empty;

                    cancellationToken = new CancellationTokenSource();
                    try
                    {
                        // With null or empty roots nothing is written and hasErrors stays false,
                        // so the finally block still reports the export as complete.
                        if (roots.IsNotNull() && roots.Count > 0)
                        {
                            // remove the file name if it exists
                            if (File.Exists(destinationFile))
                            {
                                // we need to delete this file
                                File.Delete(destinationFile);
                            }

                            exportFile = destinationFile;

                            if (writer.IsNotNull())
                            {
                                writer.Initialize(exportFile);
                            }

                            // GetStepCount sets the bar's total; each SetNextTask call advances
                            // one step of it.
                            progressViewModel.TotalSteps = GetStepCount();

                            Boolean allExportOK = false;
                            // A false result from ExportAll marks the export as failed, and the
                            // base version always returns false.
                            Log.It("Exporting all " + this.NameId, () => { allExportOK = ExportAll(roots, timeSourceList, cancellationToken); });
                            hasErrors = !allExportOK;

                            // complete the task
                            SetNextTask(progressViewModel, BaseKeys.ExportWritingFile.Translate());
                            if (bufferService.IsNotNull())
                            {
                                // Flushes everything buffered up to the largest possible DateTime
                                // into the writer and reports its progress in the same view model;
                                // a false return fails the export.
                                if (!bufferService.Flush(DateTime.MaxValue, new List<IBufferedDataWriter>() { writer}, progressViewModel))
                                {
                                    Log.AtError("Flush did not complete successfully.");
                                    hasErrors = true;
                                }
                            }

                            // Validation is skipped on cancellation or when DoValidation is false;
                            // a failure is logged but does not set hasErrors.
                            if (!cancellationToken.IsCancellationRequested && this.DoValidation && !ValidateAll(roots, timeSourceList, cancellationToken))
                            {
                                Log.AtError(string.Format("AFExporterViewModel::Validation Failed"));
                            }
                        }
                    }
                    catch (Export_DurationTooLongException e)
                    {
                        // The translated template is filled with ExpectedDays and ActualDays, in
                        // that order.
                        errorReason = string.Format(BaseKeys.ExportDurationTooLongException.Translate(), e.ExpectedDays, e.ActualDays);
                        hasErrors = true;
                    }
                    catch (Exception e)
                    {
                        // Any other exception gets a generic reason text and is logged together
                        // with the exception.
                        errorReason = BaseKeys.ExportUnknownException.Translate() + " " + BaseKeys.ContactNormevexService.Translate();
                        e.Log(string.Format(BaseKeys.ExportFailure.Translate(), errorReason));
                        hasErrors = true;
                    }
                    finally
                    {
                        // Cleared before the UI update so the commands can run again once
                        // CanExecute is re-evaluated.
                        isExporting = false;
                        UI.Update(() =>
                            {
                                progressViewModel.CloseEnabled = true;
                                progressViewModel.CancelEnabled = false;
                                // On cancellation the bar drops to 0 and shows a cancelled
                                // message; otherwise the bar is filled and the message follows
                                // hasErrors and errorReason.
                                if (!cancellationToken.IsCancellationRequested)
                                {
                                    // Steps the bar up until it reaches 100 percent, covering
                                    // steps counted in GetStepCount but never reached by
                                    // SetNextTask.
                                    while (this.progressViewModel.Percent < 100) { this.progressViewModel.IncrementStep(); }

                                    if (hasErrors)
                                    {
                                        // When the failure came from ExportAll or the flush,
                                        // errorReason is empty, so only the template text shows,
                                        // followed by the errorList lines that SetNextTask
                                        // appends.
                                        string errorString = string.Format(BaseKeys.ExportFailure.Translate(), errorReason);
                                        SetNextTask(this.progressViewModel, errorString);
                                        this.progressViewModel.CompleteSuccess = false;
                                    }
                                    else
                                    {
                                        SetNextTask(this.progressViewModel, BaseKeys.ExportComplete.Translate());
                                        this.progressViewModel.CompleteSuccess = true;
                                    }
                                }
                                else
                                {
                                    this.progressViewModel.Percent = 0;
                                    SetNextTask(this.progressViewModel, BaseKeys.ExportCancelled.Translate());
                                    this.progressViewModel.CompleteSuccess = false;
                                }
                            }, "", System.Windows.Threading.DispatcherPriority.Normal);
                        // The writer is closed in every outcome, after UI.Update returns.
                        writer.IsNotNull().If(() => writer.CloseWriter());
                    }
                };

            this.progressViewModel.ShowProgressForAction(progressAction);
        }

        /// <summary>
        /// Overrides do the actual export and return true only when every part succeeded; the base
        /// false is reported as a failure.
        /// </summary>
        protected virtual bool ExportAll(IList<Location> roots, IList<ITimeService> timeSourceList, CancellationTokenSource cancelToken)
        {
            return false;
        }

        /// <summary>
        /// Called only when DoValidation is true, and its result is only logged.
        /// </summary>
        protected virtual bool ValidateAll(IList<Location> roots, IList<ITimeService> timeSourceList, CancellationTokenSource cancelToken)
        {
            return false;
        }

        /// <summary>
        /// Two fixed steps plus one per CrashFileTypes value; for example, an enum with five values
        /// gives 7. Overrides set the total that Export uses.
        /// </summary>
        protected virtual Int32 GetStepCount()
        {
            int stepCount = 0;

            stepCount += 2;

            stepCount += Enum.GetValues(typeof(CrashFileTypes)).Length; // translator steps.

            return stepCount;
        }

        /// <summary>
        /// Runs one named task with each exporter in turn and returns true only if all of them
        /// returned true; if cancellation was already requested, the task is skipped and reports
        /// true.
        /// </summary>
        protected Boolean ExportTask(IList<IDataExporter> exporters,
            IList<Location> dataRoots, string taskTitle, ExportType exportType, IList<DateTime> timeList, IList<ITimeService> timeSourceList,
            CancellationTokenSource cancelToken)
        {
            Boolean result = true;

            if (!cancelToken.IsCancellationRequested)
            {
                try
                {
                    this.SetNextTask(this.progressViewModel, taskTitle);

                    // &= does not short-circuit, so every exporter runs even after one returns
                    // false. Each exporter's progress callback replaces the step percentage and
                    // shows taskTitle with its own progress text.
                    exporters.Each(exp => result &= exp.Export(dataRoots, exportType, timeList, timeSourceList, (progress, taskProgress) => this.UpdateTaskProgress(progress, taskTitle, taskProgress), cancelToken));
                }
                catch (Exception e)
                {
                    // An exception stops the remaining exporters, adds a line to errorList and
                    // fails the task. That line is repeated in every later progress message.
                    e.Log("Failed to export task: " + exportType + " Title: " + taskTitle);
                    errorList.Add(string.Format(BaseKeys.FailedToExport.Translate(), this.GetExportTypeName(exportType)));
                    result = false;
                }
            }

            return result;
        }
        /// <summary>
        /// Maps an export type to its translated display name; a type without a case yields an
        /// empty string.
        /// </summary>
        protected string GetExportTypeName(ExportType exportType)
        {
            string exportName = string.Empty;

            switch (exportType)
            {
                case ExportType.Audit:
                    exportName = BaseKeys.Audit.Translate();
                    break;
                case ExportType.AuditData:
                    exportName = BaseKeys.AuditData.Translate();
                    break;
                case ExportType.AuditEventData:
                    exportName = BaseKeys.AuditEventData.Translate();
                    break;
                case ExportType.AuditPerformanceData:
                    exportName = BaseKeys.AuditPerformanceData.Translate();
                    break;
                case ExportType.AuditSummary:
                    exportName = BaseKeys.AuditSummary.Translate();
                    break;
                case ExportType.AuditTransientData:
                    exportName = BaseKeys.AuditTransientData.Translate();
                    break;
                case ExportType.AuditWaveformData:
                    exportName = BaseKeys.AuditWaveformData.Translate();
                    break;
                case ExportType.EventData:
                    exportName = BaseKeys.EventData.Translate();
                    break;
                case ExportType.ReferenceData:
                    exportName = BaseKeys.ReferenceData.Translate();
                    break;
                case ExportType.StaticData:
                    exportName = BaseKeys.StaticData.Translate();
                    break;
                case ExportType.StaticDataGroup:
                    exportName = BaseKeys.StaticDataGroup.Translate();
                    break;
                case ExportType.ToCsv:
                    exportName = BaseKeys.ToCsv.Translate();
                    break;
                case ExportType.WaveformData:
                    exportName = BaseKeys.WaveformData.Translate();
                    break;
            }

            return exportName;
        }

        /// <summary>
        /// Advances the bar by one step and shows the task followed by every error collected so
        /// far, one per line; a task description plus one recorded error gives a two-line message.
        /// </summary>
        protected void SetNextTask(Progress vm, string taskDescription)
        {
            // The text is built on the calling thread, so the UI lambda shows the errors present
            // at call time.
            StringBuilder message = new StringBuilder();

            message.AppendLine(taskDescription);
            foreach (string error in errorList)
            {
                message.AppendLine(error);
            }

            UI.Update(() =>
                {
                    vm.IncrementStep();
                    vm.Message = message.ToString();
                }, "", System.Windows.Threading.DispatcherPriority.Normal);

            Log.AtInfo("Export procedure: " + message.ToString());
        }

        /// <summary>
        /// The message is rebuilt only when both texts are non-empty, so a call that only moves the
        /// percentage leaves the current message. With incremental, percent is added to
        /// PercentOfStep (30 plus 10 gives 40); otherwise it replaces the value.
        /// </summary>
        protected void UpdateTaskProgress(float percent, string taskDescription, string taskProgressDescription, Boolean incremental = false)
        {
            UI.Update(() =>
            {
                if (taskDescription.IsNotNullOrEmpty() && taskProgressDescription.IsNotNullOrEmpty())
                {
                    StringBuilder message = new StringBuilder();

                    message.AppendLine(taskDescription);
                    foreach (string error in errorList)
                    {
                        message.AppendLine(error);
                    }

                    message.AppendLine(taskProgressDescription);

                    this.progressViewModel.Message = message.ToString();
                }

                if (incremental)
                {
                    this.progressViewModel.PercentOfStep += percent;
                }
                else
                {
                    this.progressViewModel.PercentOfStep = percent;
                }
            }, "", System.Windows.Threading.DispatcherPriority.Normal);
        }

        /// <summary>
        /// Collects the descendants of the selected locations through the location store and
        /// provider, then clones the plot locations and casts each one to Location.
        /// </summary>
        protected virtual IList<Location> GetExportRoots()
        {
            var factoryLocations = AggregateFactory.GetSelectedLocationsDescendants(this.locationStore, this.provider, false);
            return factoryLocations.PlotLocations.Clone().Cast<Location>().ToList();
        }

        /// <summary>
        /// Passed to the save dialog as its title; empty unless overridden.
        /// </summary>
        protected virtual string GetExportDialogTitle()
        {
            return string.Empty;
        }

        /// <summary>
        /// Passed to the save dialog as the file format; empty unless overridden.
        /// </summary>
        protected virtual string GetExportTypeFileFormat()
        {
            return string.Empty;
        }

        #endregion //Export IDataExport

        #region ExportCommands

        /// <summary>
        /// Becomes the Name of the single menu entry built in GetMenuItems.
        /// </summary>
        protected virtual string GetMenuItemText()
        {
            return string.Empty;
        }
        /// <summary>
        /// Becomes the tooltip of that menu entry.
        /// </summary>
        protected virtual string GetMenuItemToolTipText()
        {
            return string.Empty;
        }

        /// <summary>
        /// Exports straight to the given name without a dialog; a null argument does nothing.
        /// </summary>
        protected virtual void ExecuteDebugExportCMS(object fileName)
        {
            if (fileName.IsNotNull())
            {
                this.ExecuteInner(fileName.ToString());
            }
        }

        protected virtual void ExecuteExportCMS(object file_name)
        {
            // A null argument becomes an empty name, and an empty name opens the save dialog with
            // the subclass title and format.
            string file = file_name.Coalesce(f => f.ToString()) ?? string.Empty;
            if (string.IsNullOrEmpty(file))
            {
                file = UI.ShowSaveDialog(GetExportDialogTitle(), GetExportTypeFileFormat(), true);
            }

            this.ExecuteInner(file);
        }

        private void ExecuteInner(string file)
        {
            //Only export the file if there is a place to save it.
            if (file.IsNotNullOrEmpty())
            {
                this.ExportSync(file);
            }
        }

        /// <summary>
        /// Runs the export against copies of the source time services, each set to the time and
        /// mode read at this moment, then disposes the copies.
        /// </summary>
        protected void ExportSync(string file)
        {
            var roots = this.GetExportRoots();

            var exportTimeServiceList = new List<ITimeService>();
            sourceTimeServiceList.Each(ts =>
            {
                ITimeService timeService = new TimeAndModeService(ts.TimeSourceId, provider, providerEvents, null, null,
                    null, "Export Time Source " + ts.TimeSourceId, null);
                // GetTime returns three values, which are handed unchanged and in the same order
                // to SetTimeAndMode.
                var val = ts.GetTime(CacheId.Empty);
                timeService.SetTimeAndMode(val.Item1, val.Item2, val.Item3);

                exportTimeServiceList.Add(timeService);
            });
            
            this.Export(roots, exportTimeServiceList, file);
            // Each copy is cast to IDisposable and disposed once Export returns.
            exportTimeServiceList.Each(ts => ((IDisposable)ts).Dispose());
        }

        /// <summary>
        /// Sort key returned together with the menu items; 2 unless overridden.
        /// </summary>
        protected virtual float GetMenuItemOrder()
        {
            return 2f;
        }

        /// <summary>
        /// Gets the menu items that allow selection and also indicates whether this node is a valid selection by node type.
        /// </summary>
        /// <returns></returns>
        public virtual Tuple<float, IEnumerable<Location>> GetMenuItems()
        {
            // Builds one menu entry with fresh random ids, the subclass text and tooltip, and
            // ExportCommand as its command.
            return new Tuple<float, IEnumerable<Location>>(this.GetMenuItemOrder(),
                new List<Location>()
                {
                    new Location()
                    {
                        Id=Guid.NewGuid(),
                        Name=this.GetMenuItemText(),
                        AssetId=(Guid<IAsset>)Guid.NewGuid(),
                        Command = this.ExportCommand,
                        Tooltip = this.GetMenuItemToolTipText()
                    }
                }
            );
        }

        #endregion
    }
}
