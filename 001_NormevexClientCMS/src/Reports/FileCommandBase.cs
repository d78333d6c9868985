/*
 * Runs a report-generating command end to end, leaving what goes into the report to subclasses.
 * Start binds the routed Command to StartFileCommand, which builds a fresh Progress and, if the
 * auto-start predicate agrees, executes FileCommand on a task. ExecuteFileCommand settles the
 * output path, shows the progress dialog and calls ProcessReport. ProcessReport swaps three font
 * resources to the print size, opens a report viewer, then runs subclass steps against a subclass
 * writer, restoring the state in finally. The isReporting flag and cancellationToken are shared
 * between the command predicates, the Progress callbacks and the step loop.
 */
#region

using Normevex.Client.CMS.PlotFactory;
using Normevex.Client.CMS.ViewModels;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Setpoint.Core;
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

#endregion

namespace Normevex.Client.CMS.Reports
{
    /// <summary>
    /// Subclasses supply Command, the step count, each step and a disposable writer. This base owns
    /// the dialogs, progress, cancellation and font swapping around them.
    /// </summary>
    public abstract class FileCommandBase : Core.Client.ViewModel, Core.Interfaces.IClientService, Normevex.Core.Interfaces.IProgressViewModel
    {
        /// <summary>
        /// Lower bound SetContext applies to each viewer side, so a 250 by 600 request opens a 400
        /// by 600 viewer.
        /// </summary>
        public const float MinimumDimension = 400;
        /// <summary>
        /// Start binds whatever this holds at that moment, so a subclass must assign it before
        /// calling Start.
        /// </summary>
        protected RoutedUICommand Command = null;
        protected ResourceService ResourceService;
        /// <summary>
        /// Translated by SetResultMessage for the final progress message. Subclasses may point this
        /// and the next field at other text ids.
        /// </summary>
        protected string ReportCompleteTextId = "ReportComplete";
        protected string ReportCompletedWithErrorsTextId = "ReportCompletedWithErrorsText";
        /// <summary>
        /// When true, FileCommand stays disabled until TemplateFile names an existing file, and
        /// ShowTemplate makes the template controls visible.
        /// </summary>
        protected bool IsTemplateRequired = false;
        /// <summary>
        /// Set from the routed command's parameter in StartFileCommand, passed on to FileCommand,
        /// and readable by subclasses while they run steps.
        /// </summary>
        protected object CommandParameter = null;
        private readonly TimeViewModel timeViewModel;
        /// <summary>
        /// Checked on every routed invocation. False stops before the report is started.
        /// </summary>
        private readonly Func<bool> canAutoStartCommand;
        private Window viewer;
        private Window progressViewer;
        /// <summary>
        /// Recreated at the start of each ProcessReport, cancelled by the Progress cancel callback,
        /// and read before each step and in SetResultMessage.
        /// </summary>
        private CancellationTokenSource cancellationToken;

        /// <summary>
        /// True from the start of ProcessReport until its finally block. All four commands return
        /// false from CanExecute meanwhile.
        /// </summary>
        private bool isReporting;
        /// <summary>
        /// Applied to the normal, 3d and compressor map font resources for the duration of a
        /// report.
        /// </summary>
        private readonly double printFontSize;
        private Plot plotContext;

        string filePath = string.Empty;
        private string templateFile = "";
        private string outputFile = "";

        public ICommand SelectTemplateCommand { get; set; }
        public ICommand CloseCommand { get; set; }
        public ICommand FileCommand { get; set; }
        public Core.Client.Progress Progress { get; private set; }
        public ICommand OpenDocumentCommand { get; set; }

        public string ProgressType
        {
            get { return "FileCommandProgress"; }
        }

        public string TemplateFile
        {
            get
            {
                return templateFile;
            }
            set
            {
                Set(ref templateFile, value);
                Notify("TemplateFile");
            }
        }

        public string TemplateFileUI
        {
            get
            {
                // Gives a placeholder prompt when no template has been chosen. The progress
                // message also uses this text.
                return !string.IsNullOrEmpty(TemplateFile) ? TemplateFile : "Select Report Template ...";
            }
        }

        public string OutputFile
        {
            get
            {
                return outputFile;
            }
            set
            {
                Set(ref outputFile, value);
                Notify("OutputFile");
            }
        }

        public Plot Plot
        {
            get
            {
                return plotContext;
            }
            set
            {
                Set(ref plotContext, value);
            }
        }

        public Visibility ShowTemplate
        {
            get
            {
                // Hidden rather than Collapsed, so WPF keeps the template controls' layout space
                // either way.
                return IsTemplateRequired ? Visibility.Visible : Visibility.Hidden;
            }
        }

        /// <summary>
        /// Close, SelectTemplate and OpenDocument share the same predicate, so they are only
        /// enabled while no report is running.
        /// </summary>
        protected FileCommandBase(Func<bool> canAutoStartCommand, ResourceService resourceService, TimeViewModel timeViewModel, double printFontSize)
        {
            ResourceService = resourceService;

            this.timeViewModel = timeViewModel;

            SelectTemplateCommand = new DelegateCommand<object>(CanExecuteSelectTemplateCommand, ExecuteSelectTemplateCommand);
            CloseCommand = new DelegateCommand<object>(CanExecuteSelectTemplateCommand, ExecuteCloseCommand);
            FileCommand = new DelegateCommand<object>(CanExecuteFileCommand, ExecuteFileCommand);
            OpenDocumentCommand = new DelegateCommand<object>(CanExecuteSelectTemplateCommand, ExecuteOpenDocumentCommand);
            this.canAutoStartCommand = canAutoStartCommand;
            this.printFontSize = printFontSize;
        }

        private bool CanExecuteSelectTemplateCommand(object nothing)
        {
            return !isReporting;
        }

        private bool CanExecuteFileCommand(object nothing)
        {
            // Example: with IsTemplateRequired false, the command is enabled whenever idle; with
            // it true and TemplateFile missing on disk, it stays disabled.
            return !isReporting && (File.Exists(TemplateFile) || !IsTemplateRequired);
        }

        /// <summary>
        /// Raising Changed on the UI thread makes WPF re-query CanExecute after isReporting flips.
        /// </summary>
        private void UpdateCommands()
        {
            UI.Update(() => ((DelegateCommand<object>)CloseCommand).Changed());
            UI.Update(() => ((DelegateCommand<object>)SelectTemplateCommand).Changed());
            UI.Update(() => ((DelegateCommand<object>)FileCommand).Changed());
        }

        /// <summary>
        /// Closes the report viewer and the progress dialog on the UI thread. Nulling
        /// progressViewer makes a second call skip the dialog close.
        /// </summary>
        private void ExecuteCloseCommand(object nothing)
        {
            UI.Update(() =>
            {
                CloseReportViewer();

                if (progressViewer != null)
                {
                    progressViewer.Close();
                    UI.CloseDialog<IProgressViewer>();
                    progressViewer = null;
                }
            });
        }

        /// <summary>
        /// Each invocation replaces Progress. Its cancel callback cancels the current token, and
        /// its close callback closes the progress dialog.
        /// </summary>
        private void StartFileCommand(Guid id, object o)
        {
            CommandParameter = o;

            Progress = new Core.Client.Progress(
                   "FileCommandProgress",
                   () =>
                   {
                       cancellationToken.Cancel();
                   },
                   () =>
                   {
                           UI.Update(() => UI.CloseDialog<IProgressViewer>());
                   });

            // Stays disabled until ProcessReport's finally block re-enables Close, so the dialog
            // cannot be dismissed mid-report.
            Progress.CloseEnabled = false;

            if (!canAutoStartCommand.Invoke())
                return;

            // Runs the command off the routed-command handler, so the dialogs and steps that
            // follow marshal their UI work through UI.Update.
            Task.Factory.StartAction(() => FileCommand.Execute(CommandParameter));
        }

        /// <summary>
        /// A non-empty string argument is taken as the output path. Otherwise the save dialog
        /// supplies it, and an empty result means no report runs.
        /// </summary>
        private void ExecuteFileCommand(object arguments)
        {
            // Non-string arguments leave filePath null. Open Document opens OutputFile instead.
            filePath = (arguments as string);
            Log.AtInfo("ExecuteFileCommand file path: " + filePath);
            
            var task = new Action(() =>
            {
                // Called before the output path is resolved, so subclasses see the raw arguments
                // first.
                ProcessArguments(arguments);
                if (arguments is string && arguments.ToString().Length > 0)
                {
                    OutputFile = arguments.ToString();
                }
                else
                {
                    SelectOutputFile();
                }
                if (!string.IsNullOrEmpty(OutputFile))
                {
                    UI.Update(() =>
                    {
                        // The progress dialog gets this instance as its context before the report
                        // starts, so it binds to Progress and the commands.
                        progressViewer = (Window)UI.ShowDialog<IProgressViewer>(this);
                        Progress.Message = TemplateFileUI;
                    });
                    ProcessReport();
                }
            });

            UI.Busy(task);
        }

        /// <summary>
        /// Called once before the loop. Count, read right afterwards, sets Progress.TotalSteps and
        /// the loop bound.
        /// </summary>
        protected abstract void CalculateSteps();

        /// <summary>
        /// Called once per loop index. Item1 false marks the report as completed with errors, and
        /// Item2 becomes the progress message.
        /// </summary>
        protected abstract Tuple<bool, string> RunStep();

        /// <summary>
        /// The result is disposed after the loop, whether the loop ends normally, breaks on
        /// cancellation or throws.
        /// </summary>
        protected abstract IDisposable InitializeWriter();

        /// <summary>
        /// Process any additional processing of the arguments as appropriate from the calling source.
        /// </summary>
        /// <param name="arguments">the arguments passed to the file command</param>
        protected virtual void ProcessArguments(object arguments)
        {
        }

        /// <summary>
        /// The key is removed first so that Add replaces the value instead of failing on a
        /// duplicate key.
        /// </summary>
        private static void UpdateResource(ResourceDictionary dict, string key, object value)
        {
            dict.Remove(key);
            dict.Add(key, value);
        }

        /// <summary>
        /// Every flag and resource changed before the try block is restored in finally, so a
        /// failing step does not leave print fonts or the reporting state behind.
        /// </summary>
        private void ProcessReport()
        {
            var success = true;            

            // Storing the default font size.
            var currentFontSize = Application.Current.Resources["SetpointFontSize"];

            // Storing the default 3d font size settings.
            var current3dFontSize = Application.Current.Resources["Setpoint3dFontSize"];

            // Storing the default compressor map font size settings.
            var currentCompressorMapFontSize = Application.Current.Resources["SetpointCompressorMapFontSize"];

            // Updating the font size in Reports.
            UpdateResource(Application.Current.Resources, "SetpointFontSize", printFontSize);

            // Updating the 3d font size in Reports.
            UpdateResource(Application.Current.Resources, "Setpoint3dFontSize", printFontSize);

            // Updating font size in Compressor map in Reports.
            UpdateResource(Application.Current.Resources, "SetpointCompressorMapFontSize", printFontSize);

            try
            {
                timeViewModel.IsReporting = true;

                cancellationToken = new CancellationTokenSource();
                isReporting = true;
                // Static flag, so it affects every factory user until finally clears it.
                BaseFactory.IgnorePreferenceSetting = true;

                UpdateCommands();

                Progress.CancelEnabled = true;

                timeViewModel.IsHistorical = true;

                UI.Update(() =>
                {
                    // The viewer is the window GetImage renders through. SetContext resizes it per
                    // plot, and finally closes it.
                    viewer = (Window)UI.Show<Windows.IReportViewer>(this);
                    Progress.Message = "";
                    Progress.Percent = 0;
                });

                CalculateSteps();

                UI.Update(() => Progress.TotalSteps = Count);

                using (InitializeWriter())
                {
                    for (var idx = 0; idx < Count; idx++)
                    {
                        // Cancellation is only checked between steps, so a step already running
                        // completes.
                        if (cancellationToken.IsCancellationRequested)
                            break;

                        var successMessage = LogAndRunStep();

                        // A failed step does not stop the loop. The remaining steps still run, and
                        // only the final message changes.
                        if (!successMessage.Item1)
                            success = false;

                        // successMessage is declared inside the loop, so each queued update shows
                        // its own step's message.
                        UI.Update(() =>
                        {
                            Progress.Message = successMessage.Item2;
                            Progress.IncrementStep();
                        });
                    }
                }
            }
            catch (System.IO.IOException e)
            {
                // Shown in the progress dialog instead of logged.
                UI.ShowMessage<IProgressViewer>(e.Message);
            }
            catch (Exception e)
            {
                e.Log("Failed to generate report");
                // Leads to the completed-with-errors text unless the run was cancelled.
                success = false;
            }
            finally
            {
                // This is to restore the fond size to the size that was saved above.
                UpdateResource(Application.Current.Resources, "SetpointFontSize", currentFontSize);
                // This is to restore the 3d fond size to the size that was saved above.
                UpdateResource(Application.Current.Resources, "Setpoint3dFontSize", current3dFontSize);

                // This is to restore the compressor map fond size to the size that was saved above.
                UpdateResource(Application.Current.Resources, "SetpointCompressorMapFontSize", currentCompressorMapFontSize);
                
                timeViewModel.IsReporting = false;

                isReporting = false;
                BaseFactory.IgnorePreferenceSetting = false;

                // Progress is forced to 100 percent and Close is enabled whether the loop
                // finished, broke or threw.
                UI.Update(() =>
                {
                    UpdateCommands();
                    Progress.IncrementStep();
                    Progress.Percent = 100;
                    Progress.CancelEnabled = false;
                    Progress.Message = SetResultMessage(success);
                    Progress.CloseEnabled = true;
                    CloseReportViewer();
                });
            }
        }

        /// <summary>
        /// Cancellation takes precedence: a cancelled run reports ExportCancelled even if earlier
        /// steps failed. Otherwise success picks between the two translated ids.
        /// </summary>
        private string SetResultMessage(bool success)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return Strings.ExportCancelled;
            }

            return success ? ReportCompleteTextId.Translate() : ReportCompletedWithErrorsTextId.Translate();
        }

        private Tuple<bool, string> LogAndRunStep()
        {
            // This default is returned unchanged if the lambda never assigns it.
            var successMessage = Tuple.Create(true, "");
            Log.It("Step", () => successMessage = RunStep());

            return successMessage;
        }

        /// <summary>
        /// For subclasses during steps. It passes the current DynamicTime and a callback that
        /// resizes the open viewer before the image is produced.
        /// </summary>
        protected Tuple<bool, Stream> GetImage(Plot plot, float width, float height)
        {
            return ResourceService.GetImage(plot, timeViewModel.DynamicTime, p => SetContext(p, width, height), viewer);
        }

        private void CloseReportViewer()
        {
            if (viewer != null)
            {
                CloseViewer();
            }
        }

        private void ExecuteSelectTemplateCommand(object nothing)
        {
            // Filtered to .docx. The result is assigned on the UI thread so bindings and the
            // progress message update there.
            var file = UI.ShowOpenDialog("Word Document (*.docx)|*.docx", "Select Template File");
            UI.Update(() =>
            {
                TemplateFile = file;
                Progress.Message = TemplateFileUI;

            });
        }

        private void SelectOutputFile()
        {
            var file = UI.ShowSaveDialog("Select Output File", "Word Document (*.docx)|*.docx", IsTemplateRequired);
            UI.Update(() => OutputFile = file);
        }

        private void SetContext(Plot plot, float width, float height)
        {
            // Example: width 300 and height 500 give a 400 by 500 viewer. A null plot clears Plot
            // and leaves the size unchanged.
            UI.Update(() =>
            {
                Plot = plot;

                if (plot != null)
                {
                    viewer.Width = width < MinimumDimension ? MinimumDimension : width;
                    viewer.Height = height < MinimumDimension ? MinimumDimension : height;
                }
            });
        }

        public void Start()
        {
            // Registers StartFileCommand as the handler for Command.
            UI.AddApplicationCommandBinding(Command, StartFileCommand);
        }

        protected override void LoadData()
        {
        }

        protected override void ClearData()
        {
        }

        private void ExecuteOpenDocumentCommand(object nothing)
        {
            try
            {
                var directoryName = OutputFile;
                // Quotes are stripped from the path and it is wrapped in one pair, so a path with
                // spaces reaches explorer as a single argument. Null becomes an empty quoted
                // argument.
                var process = new Process { StartInfo = { UseShellExecute = true, FileName = "explorer", Arguments = "\"" + (directoryName ?? string.Empty).Replace("\"", string.Empty) + "\"" } };
                process.Start();
                // The dialogs close only after explorer has started. Any failure is logged
                // instead.
                ExecuteCloseCommand("");
            }
            catch (Exception e)
            {
                Log.AtError("Error ExecuteOpenDocumentCommand" + e.Message);
            }
        }

        /// <summary>
        /// viewer is only nulled when Close succeeds. A failed close is logged, and the reference
        /// is kept.
        /// </summary>
        private void CloseViewer()
        {
            try
            {
                viewer.Close();
                UI.CloseDialog<Windows.IReportViewer>();
                viewer = null;
            }
            catch (Exception exception)
            {
                Log.AtError("Error in CloseViewer" + exception.Message);
            }

        }
    }
}
