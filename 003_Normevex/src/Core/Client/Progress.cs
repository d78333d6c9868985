/*
 * View model for a progress dialog that reports weighted step progress and offers Cancel, Close
 * and Update commands. Percent comes from a float step count: IncrementStep adds the current
 * weight, and PercentOfStep adds a partial share of the next step on top. TotalSteps must be set
 * before reporting progress, since both calculations divide by it. The commands are built only by
 * the constructor taking a progress type; each enabled property flips a flag the command's
 * can-execute lambda reads, then refreshes that command.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using ProtoBuf;

namespace Normevex.Core.Client
{
    [ProtoContract]
    public sealed class Progress : Record, IProgress, IProgressViewModel, IDisposable
    {
        /// <summary>
        /// Values for ProgressType, naming the kind of operation the dialog shows.
        /// </summary>
        public static string FirmwareProgressType = "ProgressFirmware";
        public static string ConfigSendProgressType = "ProgressConfigSend";
        public static string FrontPanelUpdatesProgressType = "ProgressFrontPanelUpdates";
        public static string RackFinalTestProgressType = "ProgressRackTest";
        public static string PowerDsiplayOffProgressType = "ProgressDisplayPowerOff";
        public static string SaveProgressType = "ProgressSave";

        #region Private fields
        /// <summary>
        /// Run by both UpdateAction and the Update command; when null, both do nothing.
        /// </summary>
        readonly private Action updateAction;
        ObservableCollection<Record> items;
        ObservableCollection<Advisory> errors;
        string message = string.Empty;
        float percent;
        float step;
        bool close;
        bool canCancel = true;
        bool canSend = true;
        bool canClose = true;
        float percentageOfStep;
        /// <summary>
        /// Steps added per IncrementStep; ResetProgress keeps it, so call StepWeight again after a
        /// reset if needed.
        /// </summary>
        int weight = 1;
        bool completeSuccess;
        bool completeFailure;
        Visibility visibility = Visibility.Collapsed;
        Visibility moduleVisibility = Visibility.Collapsed;
        string progressType = string.Empty;
        bool cancelEnabled = true;
        bool sendConfigEnabled = true;
        bool closeEnabled = true;
        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Each optional action runs after this object updates its own state: Cancel disables
        /// itself before cancelAction, and Close sets IsCanceled before closeAction and sets Close
        /// last.
        /// </summary>
        public Progress(string progressType, Action cancelAction = null, Action closeAction = null, Action updateAction = null)
        {
            this.updateAction = updateAction;

            ProgressType = progressType;

            // Running it sets canCancel to false directly, so CancelEnabled still reads true
            // afterwards.
            Cancel = new DelegateCommand<string>(s => canCancel, s =>
            {
                IsCanceled = true;
                CancelButtonEnabled(false);

                cancelAction?.Invoke();
            });

            CloseCommand = new DelegateCommand<string>(s => canClose, s =>
            {
                IsCanceled = true;
                ((DelegateCommand<string>)CloseCommand).Changed();

                closeAction?.Invoke();

                Close = true;
            });

            // updateAction is started on another task, and IsContinued is set without waiting for
            // it to finish.
            UpdateCommand = new DelegateCommand<string>(s => canSend, s =>
            {
                updateAction.IsNotNull().If(() =>
                {
                    Task.Factory.StartAction(updateAction);
                });

                IsContinued = true;
            });
        }

        /// <summary>
        /// Leaves the commands null, so the enabled setters, which cast and refresh them, cannot be
        /// used on an instance built here.
        /// </summary>
        public Progress()
        {
                
        }

        public bool IsContinued { get; set; }

        public bool IsCanceled { get; set; }

        public void UpdateAction()
        {
            updateAction.IsNotNull().If(() =>
            {
                Task.Factory.StartAction(updateAction);
            });
        }

        #endregion

        #region Public Properties

        public Visibility Visibility
        {
            get
            {
                return visibility;
            }

            set
            {
                Set(ref visibility, value, nameof(Visibility));
            }
        }

        public Visibility ModuleVisibility
        {
            get
            {
                return moduleVisibility;
            }

            set
            {
                Set(ref moduleVisibility, value, nameof(ModuleVisibility));
            }
        }

        public string Message
        {
            get
            {
                return message;
            }

            set
            {
                Set(ref message, value, nameof(Message));
            }
        }

        public string ProgressType
        {
            get
            {
                return progressType;
            }

            set
            {
                Set(ref progressType, value, nameof(ProgressType));
            }
        }

        public ObservableCollection<Record> Items
        {
            get
            {
                return items;
            }

            set
            {
                Set(ref items, value, nameof(Items));
            }
        }

        public ObservableCollection<Advisory> Errors
        {
            get
            {
                return errors;
            }

            set
            {
                Set(ref errors, value, nameof(Errors));
            }
        }

        public ICommand Cancel { get; set; }

        public ICommand CloseCommand { get; set; }

        public ICommand UpdateCommand { get; set; }

        public int TotalSteps { get; set; }

        public float Percent
        {
            get
            {
                return percent;
            }

            set
            {
                Set(ref percent, value, nameof(Percent));
            }
        }

        /// <summary>
        /// With TotalSteps 4 and weight 1, step goes from 0 to 1 and Percent to 25; zeroing
        /// PercentOfStep then recomputes the same 25 with no partial share.
        /// </summary>
        public void IncrementStep()
        {
            step += weight;
            Percent = CalculatePercentage();
            PercentOfStep = 0;
        }

        /// <summary>
        /// Only the step count is zeroed; weight and TotalSteps are unchanged.
        /// </summary>
        public void ResetProgress()
        {
            Message = "";
            ResetStep();
            Percent = 0;
        }

        public void ResetStep()
        {
            step = 0;
        }

        public bool CancelEnabled
        {
            get
            {
                return cancelEnabled;
            }

            set
            {
                Set(ref cancelEnabled, value, nameof(CancelEnabled));
                CancelButtonEnabled(cancelEnabled);
            }
        }

        public bool SendConfigEnabled
        {
            get
            {
                return sendConfigEnabled;
            }

            set
            {
                Set(ref sendConfigEnabled, value, nameof(SendConfigEnabled));
                UpdateButtonEnabled(sendConfigEnabled);
            }
        }

        public bool CloseEnabled
        {
            get
            {
                return closeEnabled;
            }

            set
            {
                Set(ref closeEnabled, value, nameof(CloseEnabled));
                CloseButtonEnabled(closeEnabled);
            }
        }

        /// <summary>
        /// Shares canSend with SendConfigEnabled, so either property decides whether UpdateCommand
        /// can run, and SendConfigEnabled's own field can then disagree with UpdateEnabled.
        /// </summary>
        public bool UpdateEnabled
        {
            get
            {
                return canSend;
            }
            set
            {
                Set(ref canSend, value, nameof(UpdateEnabled));
                UpdateButtonEnabled(canSend);
            }
        }

        void UpdateButtonEnabled(bool enabled)
        {
            canSend = enabled;
            ((DelegateCommand<string>)UpdateCommand).Changed();
        }

        void CancelButtonEnabled(bool enabled)
        {
            canCancel = enabled;
            ((DelegateCommand<string>)Cancel).Changed();
        }

        void CloseButtonEnabled(bool enabled)
        {
            canClose = enabled;
            ((DelegateCommand<string>)CloseCommand).Changed();
        }

        private float CalculatePercentage()
        {
            // Float division, so a TotalSteps of 0 gives infinity or NaN instead of throwing; step
            // 3 of 4 gives 75.
            return (step / TotalSteps) * 100;
        }

        public bool Close
        {
            get
            {
                return close;
            }

            set
            {
                Set(ref close, value, nameof(Close));
            }
        }

        public float PercentOfStep
        {
            get
            {
                return percentageOfStep;
            }

            set
            {
                // Clamped only from above: values over 1 count as one whole step, while negative
                // values pass through.
                var steppedValue = Math.Min(value, 1.0f);
                // This local shadows the step field and holds what one weighted step is worth,
                // e.g. TotalSteps 4 and weight 2 give 50, so a value of 0.5 adds 25 to the
                // completed-step percentage.
                var step = (100f / TotalSteps) * weight;

                percentageOfStep = step * steppedValue;

                Percent = CalculatePercentage() + percentageOfStep;                                
            }
        }

        public bool CompleteSuccess
        {
            get
            {
                return completeSuccess;
            }

            set
            {
                Set(ref completeSuccess, value, nameof(CompleteSuccess));
            }
        }

        public bool CompleteFailure
        {
            get
            {
                return completeFailure;
            }

            set
            {
                Set(ref completeFailure, value, nameof(CompleteFailure));
            }
        }

        public void StepWeight(int weight)
        {
            this.weight = weight;
        }

        /// <summary>
        /// The action is started under UI.Busy on a task before the dialog is shown, so it may
        /// begin running while the dialog is still opening.
        /// </summary>
        public void ShowProgressForAction(Action action)
        {
            Task.Factory.StartAction(() => UI.Busy(action));

            UI.ShowDialog<IProgressViewer>(this);
        }

        /// <summary>
        /// Returns a delegate instead of closing at once, so it can be handed over as an action,
        /// such as closeAction, and run later.
        /// </summary>
        public static Action CloseProgress()
        {
            return () => UI.CloseDialog<IProgressViewer>();
        }

        #endregion

        #region IDisposable
        /// <summary>
        /// Holds no resources, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
           
        }
        #endregion
    }
}
