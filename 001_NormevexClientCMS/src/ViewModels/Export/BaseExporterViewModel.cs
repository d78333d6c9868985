/*
 * Drives an export of the selected locations into a destination file, with a modal progress dialog
 * and commands that are enabled or disabled as the database opens and closes. The base export and
 * debug-export handlers go through ExecuteInner to ExportSync. ExportSync gathers the selected
 * locations, builds one TimeAndModeService per source time service and calls Export, then disposes
 * those services. Export resets the shared error list, initialises the writer and runs the
 * overridable ExportAll inside the progress dialog. It then flushes buffered data to the writer
 * and writes the final outcome to the dialog. Subclasses supply the export steps through
 * ExportTask, and the step count, dialog text, file format and menu text through the virtual
 * hooks.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Input;
using System.Windows.Threading;
using Normevex.Client.CMS.PlotFactory;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain.CMS;
using Normevex.Core.DataTranslator;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Services;
using Setpoint.Core;

#endregion

namespace Normevex.Client.CMS.ViewModels.Export
{
  public class BaseExporterViewModel : ViewModel<Location>, IDataExport, IMenuProvider
  {
    #region Fields

    /// <summary>
    /// Messages for failed export tasks. Export clears the list at the start of each run and
    /// ExportTask adds to it when showError is set. Every progress message built afterwards repeats
    /// these entries under its task text.
    /// </summary>
    private readonly IList<string> errorList    = new List<string>();

    /// <summary>
    /// Starts true, so the first initialized event does not run the close handling. Initialization
    /// sets it to false and every close sets it to true.
    /// </summary>
    private bool                   isClosed     = true;

    /// <summary>
    /// Gate shared by both commands. It stays false until the database reports initialized and goes
    /// back to false when the database closes.
    /// </summary>
    private bool                   canExecute;

    #endregion

    #region Private Fields

    private readonly IBufferService bufferService;
    private readonly IStore         locationStore;

    #endregion

    #region Constructors

    /// <summary>
    /// Stores the services and copies the time service list with ToList, so timeServiceList must
    /// not be null. It subscribes to database lifecycle events only when an events object is given,
    /// then builds both commands and an initial progress dialog.
    /// </summary>
    protected BaseExporterViewModel(
      IStore store,
      IProvider provider,
      IProviderEvents providerEvents,
      IBufferService bufferService,
      IBufferedDataWriter bufferWriter,
      IStore            locationStore,
      IEnumerable<ITimeService> timeServiceList,
      string name)
      : base(name, store)
      {
      Provider                     = provider;
      ProviderEvents               = providerEvents;
      this.bufferService           = bufferService;
      Writer                       = bufferWriter;
      this.locationStore           = locationStore;
      SourceTimeServiceList        = timeServiceList.ToList();
      // Validation after export stays off unless a caller sets DoValidation.
      DoValidation                 = false;

      if (ProviderEvents != null)
      {
        ProviderEvents.DatabaseClosedEvent     += HandleDatabaseClosedEvent;
        ProviderEvents.DatabaseInitializedEvent += HandleDatabaseInitializedEvent;
      }

      // Both commands are enabled only while the database is open and no export is running. The
      // event handlers post InvalidateRequerySuggested, so bound controls re-read these
      // predicates.
      ExportCommand = new DelegateCommand<object>(
        _       => canExecute && !IsExporting,
        ExecuteExportCMS);


      DebugExportCommand = new DelegateCommand<object>(
        _       => canExecute && !IsExporting,
        ExecuteDebugExportCMS);
      

      #region ProgressViewModel

      // Initial dialog only; Export replaces it with a new instance before each run.
      ProgressViewModel = new Progress("ExportProgress",
          () => { CancellationToken.Cancel(); },
          () => UI.Update(() => { UI.CloseDialog<IProgressViewer>(false); }));

      #endregion
    }

    #endregion

    #region Handle BaseExporterViewModel event / Database Manger Shutdown and power interruptions

    /// <summary>
    /// A second initialization without a close in between first runs the close handling, so the
    /// state always passes through closed before reopening. The requery is posted to the UI thread
    /// so command buttons pick up the new canExecute.
    /// </summary>
    private void HandleDatabaseInitializedEvent()
    {
      if (!isClosed)
      {
        HandleDatabaseClosedEvent();
      }

      isClosed   = false;
      canExecute = true;
      UI.BeginUpdate(CommandManager.InvalidateRequerySuggested);
    }

    private void HandleDatabaseClosedEvent()
    {
      // A failure while disabling the commands is logged. isClosed is still set afterwards, so a
      // later initialization sees the closed state.
      try
      {
        if (!isClosed)
        {
          canExecute = false;
          UI.BeginUpdate(CommandManager.InvalidateRequerySuggested);
        }

      }
      catch (Exception ex)
      {
        ex.Log("Failed to close AF Exporter View Model");
      }

      isClosed = true;
    }

    #endregion

    #region Exporters

    /// <summary>
    /// Runs the whole export inside the progress dialog's action. It deletes any existing
    /// destination file, initialises the writer on that path, sets the step total and runs
    /// ExportAll. It then flushes buffered data to the writer and runs ValidateAll when
    /// DoValidation is set. With a null or empty roots list nothing is written, yet the dialog
    /// still fills and reports completion. Exceptions become a failure message. The writer is
    /// closed in every case, and a writer error overrides the shown result.
    /// </summary>
    public void Export(IList<Location> roots, IList<ITimeService> timeSourceList, string destinationFile)
    {
      Log.AtInfo($"Export procedure: {destinationFile} Root count: {roots?.Count}");

      // Errors from a previous run would otherwise appear in this run's progress messages.
      errorList.Clear();

      // A fresh dialog for each run. Its performAction cancels CancellationToken, which is created
      // inside the action below.
      ProgressViewModel = new Progress("ExportProgress",
                                       performAction: () =>
                                                      {
                                                        CancellationToken.Cancel();
                                                      },
                                       cancelAction : null,
                                       closeAction  : null)
                          {
                            TotalSteps      = 0,
                            Percent         = 0,
                            Message         = "Export...",
                            ProgressType    = "ExportProgress",
                            CancelEnabled   = true,
                            CloseEnabled    = false
                          };
      

      ProgressViewModel.ResetStep();
      
      ProgressViewModel.ShowProgressForAction(delegate
                                              {
                                                UI.Notifier.Notify = string.Empty;

                                                bool   hasErrors   = false;
                                                string errorReason = string.Empty;

                                                // A new token source per run, so a cancellation from
                                                // an earlier export does not stop this one.
                                                // ExportAll, ExportTask and the finally block all
                                                // read this same instance.
                                                CancellationToken = new CancellationTokenSource();
                                                try
                                                {
                                                  if (roots != null && roots.Count > 0)
                                                  {
                                                    // Removes any earlier file at the path before the
                                                    // writer is initialised on it.
                                                    if (System.IO.File.Exists(destinationFile))
                                                    {
                                                      System.IO.File.Delete(destinationFile);
                                                    }
                                                 ExportFile =
                                                      destinationFile;

                                                    Writer?.Initialize(ExportFile);

                                                   

                                                    // TotalSteps comes from the virtual step count, and
                                                    // each SetNextTask call advances one step of it. For
                                                    // the base class the count is 2 plus one per
                                                    // CrashFileTypes value; with three such values it
                                                    // would be 5.
                                                    ProgressViewModel.TotalSteps = GetStepCount();


                                                    bool success = Log.It($"Exporting all {NameId}", () => ExportAll(roots
                                                      , timeSourceList
                                                      , CancellationToken));

                                                    // A failed ExportAll marks the run as failed, but
                                                    // the flush and validation below still run.
                                                    hasErrors = success != true;

                                                    SetNextTask(ProgressViewModel
                                                              , Strings.ExportWritingFile);

                                                    if (bufferService != null)
                                                    {
                                                      // Flushes everything buffered up to
                                                      // DateTime.MaxValue into the single writer,
                                                      // reporting through the same dialog. A result other
                                                      // than true marks the export as failed.
                                                      var flushResult = bufferService.Flush(DateTime.MaxValue,
                                                                                      new List
                                                                                      <IBufferedDataWriter>
                                                                                      {
                                                                                        Writer
                                                                                      }, ProgressViewModel);
                                                      if (flushResult != true)
                                                      {
                                                        Log.AtError("Flush did not complete successfully.");
                                                        hasErrors = true;
                                                      }
                                                    }

                                                
                                                    // Validation is skipped after a cancel. A failed
                                                    // validation is only logged and does not set
                                                    // hasErrors.
                                                    if (!CancellationToken.IsCancellationRequested && DoValidation)
                                                    {
                                                      var validationOfExport = ValidateAll(roots, timeSourceList,
                                                                                           CancellationToken);

                                                      if (!validationOfExport)
                                                      {
                                                        Log.AtError("AFExporterViewModel::Validation Failed");
                                                      }

                                                    }
                                                  }
                                                }
                                                catch (ExportDurationTooLongException ex)
                                                {
                                                  // Builds the shown reason from the exception's
                                                  // expected and actual day counts. This handler comes
                                                  // before the general one, so this message replaces
                                                  // the generic text.
                                                  errorReason = string.Format(Strings.ExportDurationTooLongException, ex.ExpectedDays, ex.ActualDays);
                                                  hasErrors   = true;
                                                }
                                                catch (Exception ex)
                                                {
                                                  // Any other exception gets the generic reason, and
                                                  // the exception is logged with it.
                                                  errorReason = Strings.ExportUnknownException + " " + Strings.ContactNormevexService;
                                                  ex.Log(string.Format(Strings.ExportFailure, errorReason));
                                                  hasErrors = true;
                                                }
                                                finally
                                                {
                                                  // Cleared in every outcome, so both command
                                                  // predicates can allow a new export afterwards.
                                                  IsExporting = false;
                                                  // On the UI thread, the dialog switches from cancel
                                                  // to close. The outcome text depends on whether
                                                  // cancellation was requested and whether hasErrors
                                                  // was set.
                                                  UI.Update(() =>
                                                            {
                                                              ProgressViewModel.CloseEnabled  = true;
                                                              ProgressViewModel.CancelEnabled = false;
                                                              if (!CancellationToken.IsCancellationRequested)
                                                              {
                                                                // Set Progress completed
                                                                while (ProgressViewModel.Percent < 100)
                                                                {
                                                                  // Covers runs that advanced fewer steps than
                                                                  // TotalSteps, for example an empty roots list that
                                                                  // never reached SetNextTask.
                                                                  ProgressViewModel.IncrementStep();
                                                                }

                                                                // SetNextTask also lists the collected errorList
                                                                // entries under the failure text.
                                                                if (hasErrors)
                                                                {
                                                                  string message =
                                                                    string.Format(Strings.ExportFailure, errorReason);

                                                                  SetNextTask(ProgressViewModel, message);

                                                                  ProgressViewModel.CompleteSuccess =
                                                                    false;
                                                                }
                                                                else
                                                                {
                                                                  SetNextTask(ProgressViewModel,
                                                                              Strings.ExportComplete);


                                                                  ProgressViewModel.CompleteSuccess =
                                                                    true;
                                                                }
                                                              }
                                                              else
                                                              {
                                                                // On cancel the bar is reset to zero rather than
                                                                // filled.
                                                                ProgressViewModel.Percent = 0;
                                                                SetNextTask(ProgressViewModel,
                                                                            Strings.ExportCancelled);
                                                                ProgressViewModel.CompleteSuccess =
                                                                  false;
                                                              }
                                                            },
                                                            "",
                                                            DispatcherPriority.Normal);

                                                  // Closing happens in every outcome, including
                                                  // cancellation and caught exceptions.
                                                  Writer?.CloseWriter();

                                                  // If errors occurred during export, then the export failed
                                                  if (Writer != null && !string.IsNullOrEmpty(Writer.Error))
                                                  {
                                                     // A writer error replaces whatever result message
                                                     // was set above, even after a cancel.
                                                     string message    = string.Format(Strings.ExportFailure, Writer.Error);

                                                    SetNextTask(ProgressViewModel, message);
                                                    ProgressViewModel.CompleteSuccess = false;
                                                  }
                                                }
                                              });
    }

    #endregion

    #region ExportAll Virtual

    /// <summary>
    /// Subclasses override this with their sequence of ExportTask calls. The returned flag decides
    /// hasErrors in Export.
    /// </summary>
    protected virtual bool ExportAll(IList<Location> roots , IList<ITimeService> timeSourceList, CancellationTokenSource cancelToken)
    {
      return false;
    }

    #endregion

    /// <summary>
    /// Export calls this only when DoValidation is set and the run was not cancelled; its result is
    /// only logged.
    /// </summary>
    private static bool ValidateAll(IList<Location> roots, IList<ITimeService> timeSourceList, CancellationTokenSource cancelToken)
    {
      return false;
    }


    #region GetNumberOfSteps
    
    /// <summary>
    /// Subclasses add their own steps to this total. Each step should match one SetNextTask call
    /// for the bar to reflect real progress. Export itself makes one such call for writing the
    /// file.
    /// </summary>
    protected virtual int GetStepCount()
    {
      int steps = 0;

      steps += 2;       // pdnRootImport & pdnEventDataImport
      steps += Enum.GetValues(typeof(CrashFileTypes)).Length;         // CrashFileExporter's CrashFiles

      return steps;
    }

    #endregion

    #region ExportTask

    /// <summary>
    /// Runs one named step across every exporter with the same roots, type, times and time sources.
    /// It advances the dialog one step and forwards each exporter's progress callback to
    /// UpdateTaskProgress under the same title. If cancellation was already requested, it returns
    /// true without doing anything, so a cancel never counts as a failure. Results are combined
    /// with the non-short-circuit &amp;=, so one false result fails the step while the remaining
    /// exporters are still called.
    /// </summary>
    protected bool ExportTask(IList<IDataExporter> exporters,
                            IList<Location> dataRoots,
                            string taskTitle,
                            ExportType exportType, IList<DateTime> timeList,
                            IList<ITimeService> timeSourceList,
                            CancellationTokenSource cancelToken, bool showError=true)
    {


      if (cancelToken.IsCancellationRequested)
      {
        return true;
      }

      bool success = true;
      try
      {
        SetNextTask(ProgressViewModel, taskTitle);

        exporters.Each(exp => success &= exp.Export(dataRoots
                                                  , exportType
                                                  , timeList
                                                  , timeSourceList
                                                  , (float progress, string taskProgress) =>
                                                    {
                                                      UpdateTaskProgress(progress, taskTitle,taskProgress);
                                                    }, cancelToken));
      }
      catch (Exception ex)
      {
        ex.Log($"Failed to export task: {exportType} Title: {taskTitle}");
        // With showError set, the failure goes into errorList under the type's display name and
        // fails the step. Without it, the exception is only logged.
        if (showError)
        {
          errorList.Add(string.Format(Strings.FailedToExport, GetExportTypeName(exportType)));
          success = false;
        }
      }

      // With showError false a step always reports true, even when an exporter returned false or
      // threw.
      return showError ? success : true;
    }

    /// <summary>
    /// Display name used in errorList entries. Types without a case give an empty name.
    /// </summary>
    private static string GetExportTypeName(ExportType exportType)
    {
      switch (exportType)
      {
        case ExportType.Audit: return Strings.Audit;
        case ExportType.AuditData: return Strings.AuditData;
        case ExportType.AuditEventData: return Strings.AuditEventData;
        case ExportType.AuditPerformanceData: return Strings.AuditPerformanceData;
        case ExportType.AuditSummary: return Strings.AuditSummary;
        case ExportType.AuditTransientData: return Strings.AuditTransientData;
        case ExportType.AuditWaveformData: return Strings.AuditWaveformData;
        case ExportType.EventData: return Strings.EventData;
        case ExportType.ReferenceData: return Strings.ReferenceData;
        case ExportType.StaticData: return Strings.StaticData;
        case ExportType.StaticDataGroup: return Strings.StaticDataGroup;
        case ExportType.ToCsv: return Strings.ToCsv;
        case ExportType.WaveformData: return Strings.WaveformData;
        default: return string.Empty;
      }
    }

    /// <summary>
    /// Builds the message on the calling thread from the task text plus every collected error, one
    /// per line. On the UI thread it then advances the dialog one step and shows the message, so
    /// every call uses up one step of TotalSteps.
    /// </summary>
    protected void SetNextTask(Progress vm, string taskDescription)
    {
      var message = new StringBuilder();
      message.AppendLine(taskDescription);

      foreach (string item in errorList)
      {
        message.AppendLine(item);
      }

      UI.Update(() =>
      {
        vm.IncrementStep();
        vm.Message = message.ToString();
      });
      Log.AtInfo($"Export procedure: {message}");
    }

    /// <summary>
    /// The message is replaced only when both texts are non-empty, in the order task text, errors,
    /// task progress. The percentage is applied in every case. With incremental set, percent is
    /// added to the current step's share instead of replacing it, so two calls of 10 give 20.
    /// </summary>
    protected void UpdateTaskProgress(float percent, string taskDescription, string taskProgressDescription, bool incremental = false)
    {
      UI.Update(() =>
                {
                  if (taskDescription.IsNotNullOrEmpty() && taskProgressDescription.IsNotNullOrEmpty())
                  {
                    var message = new StringBuilder();
                    message.AppendLine(taskDescription);

                    foreach (string item in errorList)
                    {
                      message.AppendLine(item);
                    }

                    message.AppendLine(taskProgressDescription);
                    ProgressViewModel.Message = message.ToString();
                  }

                  if (incremental)
                  {
                    ProgressViewModel.PercentOfStep += percent;
                  }
                  else
                  {
                    ProgressViewModel.PercentOfStep = percent;
                  }

                });
    }

    #endregion

    #region Utility

    /// <summary>
    /// Returns a cloned list of the plot locations among the descendants of the currently selected
    /// locations in the location store.
    /// </summary>
    protected IList<Location> GetExportRoots()
    {

      return FactoryLocations.GetSelectedLocationsDescendants(locationStore, Provider).PlotLocations.Clone(false).ToList();
    }

    #endregion

    #region Public Properties - ViewModels

    protected string ExportFile { get; private set; }

    /// <summary>
    /// Replaced at the start of each export run and null before the first run.
    /// </summary>
    protected CancellationTokenSource CancellationToken { get; private set; }

    /// <summary>
    /// Replaced by each Export. SetNextTask callers and UpdateTaskProgress work on whichever
    /// instance is current.
    /// </summary>
    protected Progress ProgressViewModel { get; private set; }

    #endregion

    #region Commands

    /// <summary>
    /// Takes an optional file name. A null or empty argument opens a save dialog, and an empty
    /// result from it means no export.
    /// </summary>
    public readonly DelegateCommand<object> ExportCommand;

    public readonly DelegateCommand<object> DebugExportCommand;

    #endregion

    #region SubClass Info

    /// <summary>
    /// Title and file filter for the save dialog shown when the export command gets no file name.
    /// </summary>
    protected virtual string GetExportDialogTitle()
    {
      return string.Empty;
    }

    protected virtual string GetExportTypeFileFormat()
    {
      return string.Empty;
    }

    #endregion

    #region

    public bool DoValidation { get; set; }

    #endregion

    #region Public Properties and fields

    protected readonly IProvider             Provider;
    protected readonly IProviderEvents       ProviderEvents;
    protected readonly IBufferedDataWriter   Writer;
    protected readonly IList<ITimeService> SourceTimeServiceList;

    /// <summary>
    /// Read by both command predicates; Export clears it when a run ends.
    /// </summary>
    public bool IsExporting { get; private set; }
    #endregion

    /// <summary>
    /// Exports straight to the given name without a save dialog; a null argument does nothing.
    /// </summary>
    protected virtual void ExecuteDebugExportCMS(object fileName)
    {
      if (fileName != null)
      {
        ExecuteInner(fileName.ToString());
      }
    }

    private void ExecuteExportCMS(object fileName)
    {
      // A null argument becomes an empty string, which leads to the save dialog.
      string destFile = fileName.Coalesce(f => f.ToString(), "");

      if(string.IsNullOrEmpty(destFile))
      {
        destFile     = UI.ShowSaveDialog(GetExportDialogTitle(), GetExportTypeFileFormat());
      }

      ExecuteInner(destFile);
    }

    private void ExecuteInner(string destFile)
    {
      if (destFile.IsNotNullOrEmpty())
      {
        ExportSync(destFile);
      }
    }

    /// <summary>
    /// Copies each source time service into a new TimeAndModeService set to the source's current
    /// time and mode, so the export runs on its own time services. These copies are cast to
    /// IDisposable and disposed once Export returns, so they must implement it.
    /// </summary>
    protected void ExportSync(string destFile)
    {
      // Get Roots
      IList<Location> roots = GetExportRoots();

      var exportTimeServiceList = new List<ITimeService>();

      // Create time services
      SourceTimeServiceList.Each(ts =>
      {
        ITimeService exportTimeService = new TimeAndModeService(ts.TimeSourceId, Provider, ProviderEvents, null, null, null,
          "Export Time Source " + ts.TimeSourceId,
          null);


        // The three parts of the source's time for the empty cache id are passed unchanged into
        // SetTimeAndMode.
        var tupleResult = ts.GetTime(CacheId.Empty);

        exportTimeService.SetTimeAndMode(tupleResult.Item1, tupleResult.Item2, tupleResult.Item3);

        exportTimeServiceList.Add(exportTimeService);
      });


      // Export
      Export(roots, exportTimeServiceList, destFile);

      // Dispose of export services
      exportTimeServiceList.Each(ts => ((IDisposable)ts).Dispose());
    }
    #region IMenuProvider Implementation
    /// <summary>
    /// Sort position of this export entry among the menu items; subclasses may override it.
    /// </summary>
    protected virtual float GetMenuItemOrder()
    {
      return (float) 2.0;
    }

    /// <summary>
    /// Builds a single menu entry as a Location with fresh ids and the subclass's text and tooltip.
    /// The entry is bound to ExportCommand, so choosing it runs the normal export path.
    /// </summary>
    public Tuple<float, IEnumerable<Location>> GetMenuItems()
    {
      Location item = new Location
      {
        Id = Guid.NewGuid(), 
        Name = GetMenuItemText(), 
        AssetId = Guid<Core.Interfaces.IAsset>.NewGuid(),
        Command = ExportCommand,
        Tooltip = GetMenuItemToolTipText()
      };

      var menuItems = new List<Location> {item};

      return Tuple.Create(GetMenuItemOrder(), menuItems.AsEnumerable<Location>());
    }

    #endregion

    #region SubClass info

    protected virtual string GetMenuItemText()
    {
      return string.Empty;
    }

    protected virtual string GetMenuItemToolTipText()
    {
      return string.Empty;
    }
    #endregion
  }
}
