/*
 * Drives a configuration send to the active device through a modal progress dialog. Send shows the
 * dialog and starts BackgroundWorkOnLoad on a worker task. That task picks the modules, waits for
 * validation and the edit store, and validates. It then prepares the SendCommand, runs the
 * functional safety lock gate and leaves the dialog in an error, warning, nothing-to-send or ready
 * state. The dialog's send action then runs StartConfigSend over the Updates field, writing and
 * committing each slot. The worker and send paths share the progress view model, the cancel flag
 * and the current service message, and change the dialog through UI.Update or UI.BeginUpdate.
 */
namespace Normevex.Core
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Threading;

    using Normevex.Core.Client;
    using Normevex.Core.Client.ViewModels;
    using Normevex.Core.CommunicationDevice;
    using Normevex.Core.Domain;
    using Normevex.Core.Extensions;
    using Normevex.Core.Interfaces;
    using Normevex.Core.Model;
    using Normevex.Core.Threading;
    using Normevex.Core.Wcf;
    using Setpoint.Core.Config;

    public class ConfigurationSendViewModel
    {
        /// <summary>
        /// Serves both as the translation key for the failure text and as the per-module text set
        /// when a slot fails to send.
        /// </summary>
        public const string ConfigurationSendFailed = "ConfigurationSendFailed";
        public const int SAM1 = 1;
        /// <summary>
        /// SAM2 is compared with a module's SlotNumberUI when SetupSecurityValidation looks for the
        /// SAM module in the online and edit stores.
        /// </summary>
        public const int SAM2 = 2;

        /// <summary>
        /// Source of the modules to send; FilterUpdatedModules, SetupSecurityValidation and
        /// GetFSModulesToReconsile read it, and WaitForStoreToGoIdle polls its IsBusy flag.
        /// </summary>
        private readonly IStore editStore;

        private readonly IStore inMemoryStore;

        /// <summary>
        /// Queried here only by SetupSecurityValidation, to see whether a SAM module sits in slot
        /// SAM2; it is also handed to the locker and the SendCommand.
        /// </summary>
        private readonly IStore onlineStore;

        /// <summary>
        /// Maps an advisory's source type to the translated section name shown as its location;
        /// several types share one section, and the strings are translated once, when the type is
        /// first initialized.
        /// </summary>
        private static Dictionary<Type, string> locationMap;

        /// <summary>
        /// When equal to Resource.SafeConfigSend, the ready prompt shows the SafeConfigSendWarning
        /// text instead of ConfigSendWarning.
        /// </summary>
        private readonly Resource sendResource;

        /// <summary>
        /// Resource each slot's commit is written to; Resource.SafeConfigCommit also raises the
        /// commit timeout argument from 3000 to 10000.
        /// </summary>
        private readonly Resource commitResource;

        private readonly SecurityManager securityManager;

        private IDeviceSelector selector;

        /// <summary>
        /// The service message being sent right now; the cancel action reads it so a cancel can
        /// also stop the transfer in progress.
        /// </summary>
        private ServiceMessage currentMessage;

        /// <summary>
        /// Dialog view model shared by the worker task, the send action and the UI thread; created
        /// anew on every Send.
        /// </summary>
        private Progress progress;

        /// <summary>
        /// Built by BackgroundWorkOnLoad and reused by StartConfigSend; the dialog starts with its
        /// send button disabled, and only SetupForCommit or WarningInfoPresentation enable it,
        /// after the command exists.
        /// </summary>
        private SendCommand command;

        /// <summary>
        /// Set by the cancel action and reset at the start of each Send; IncrementOrCancel and the
        /// send loop turn it into an OperationCanceledException.
        /// </summary>
        private bool cancel;

        /// <summary>
        /// Modules the send action will send; written by SetupForCommit or WarningInfoPresentation
        /// and read by the dialog's send action.
        /// </summary>
        private IEnumerable<Module> Updates;

        private IValidationEngine validationEngine;

        /// <summary>
        /// Created fresh for each background run from the edit and online stores, and shared with
        /// the SendCommand built alongside it.
        /// </summary>
        private FunctionalSafetyLocker functionalSafetyLocker;

        static ConfigurationSendViewModel()
        {
            locationMap = new Dictionary<Type, string>
                              {
                                  { typeof(Measurement), "Measurements".Translate() },
                                  { typeof(SetPoint), "Measurements".Translate() },
                                  { typeof(Transducer), "Channels".Translate() },
                                  { typeof(Channel), "Channels".Translate() },
                                  { typeof(Module), "Modules".Translate() },
                                  { typeof(Relay), "Relays".Translate() },
                                  { typeof(OperatorBlock), "Relays".Translate() },
                                  { typeof(InputBlock), "Relays".Translate() },
                                  { typeof(Tag), "Channels".Translate() },
                                  { typeof(TagOrder), "DisplayOrder".Translate() },
                                  { typeof(GroupLine), "Relays".Translate() },
                                  { typeof(BandPass), "Measurements".Translate() },
                                  { typeof(Speed), "Measurements".Translate() },
                                  { typeof(PhaseTrigger), "Channels".Translate() },
                                  { typeof(ProcessVariable), "Channels".Translate() },
                                  { typeof(RecipThrow), "Channels".Translate() },
                                  { typeof(RecipCylinder), "Channels".Translate() },
                                  { typeof(Contact), "Channels".Translate() },
                                  { typeof(ModbusRegister), "Modules".Translate() }
                              };
        }

        public ConfigurationSendViewModel(IDeviceSelector selector, 
                                          IValidationEngine validationEngine, 
                                          SecurityManager securityManager, 
                                          IStore editStore, 
                                          IStore inMemoryStore,
                                          IStore onlineStore,
                                          Resource sendResource,
                                          Resource commitResource)
        {
            // Only stores the dependencies; no store or device is touched until Send.
            this.securityManager = securityManager;
            this.validationEngine = validationEngine;
            this.editStore = editStore;
            this.inMemoryStore = inMemoryStore;
            this.onlineStore = onlineStore;
            this.selector = selector;
            this.sendResource = sendResource;
            this.commitResource = commitResource;
        }

        private string GetLocation(Advisory error)
        {
            string location = string.Empty;
            // A type missing from the map gets an empty location; for example, a Relay advisory
            // gets the translated Relays text.
            if (locationMap.ContainsKey(error.SourceType))
            {
                location = locationMap[error.SourceType];
            }
            return location;
        }

        public void Send()
        {
            // Cleared per run so a cancel from an earlier dialog does not stop this one.
            cancel = false;
            Action cancelAction = () =>
                {
                    // The field is copied once, so the null check and the Cancel call see the same
                    // message even if the send loop replaces it meanwhile; the flag is then raised
                    // for the worker's next check.
                    var message = currentMessage;
                    if (message.IsNotNull())
                    {
                        message.Cancel();
                    }
                    cancel = true;
                };

            progress = new Progress(
                Progress.ConfigSendProgressType,
                cancelAction,
                null,
                () =>
                {
                    // The send action sends the stored Updates, then runs the validation wait
                    // again, which also counts a step.
                    StartConfigSend(Updates);
                    WaitForPendingValidationsToClear();
                })
                {
                    // The dialog opens with only Cancel enabled and both lists hidden while
                    // validations are computed.
                    CloseEnabled = false, 
                    CancelEnabled = true, 
                    SendConfigEnabled = false, 
                    Visibility = Visibility.Collapsed, 
                    ModuleVisibility = Visibility.Collapsed, 
                    Message = StringTable.Get("ComputingValidations")
                };

            // The background work starts before the dialog is shown, and from then on changes the
            // dialog only through UI.Update calls.
            Task.Factory.StartAction(BackgroundWorkOnLoad);
            // The dialog is shown modally; once ShowDialog returns, the progress viewer is closed
            // through UI.CloseDialog with false.
            UI.Update(
                () =>
                {
                    ((Window)UI.GetWindow<IProgressViewer>(progress)).ShowDialog();

                    UI.CloseDialog<IProgressViewer>(false);
                });
        }

        /// <summary>
        /// Builds the edit store's module list with each prepared update swapped in for the stored
        /// module of the same Id. It then returns every module whose Id equals an advisory Id in
        /// progress.Errors; a module is added once per matching advisory, so two advisories for one
        /// module add it twice.
        /// </summary>
        private List<Module> GetFSModulesToReconsile(IEnumerable<Module> preparedUpdates)
        {
            var allModules = editStore.All(new Module()).ToList();

            // Iterates a copy because the body removes from and adds to allModules; a replaced
            // module moves to the end of the list.
            foreach (var module in allModules.ToList())
            {
                foreach (var updated in preparedUpdates)
                {
                    if (module.Id == updated.Id)
                    {
                        Module current = allModules.Where(am => am.Id == updated.Id).FirstOrDefault();
                        allModules.Remove(current);
                        allModules.Add(updated);
                    }
                }
            }

            var listModulesToReconsile = new List<Module>();

            foreach (var error in progress.Errors)
            {
                foreach (var module in allModules)
                {
                    if (error.Id == module.Id)
                    {
                        listModulesToReconsile.Add(module);
                    }
                }
            }

            return listModulesToReconsile;
        }

        /// <summary>
        /// Runs on the worker task in a fixed order: the command must exist before Clean and
        /// Prepare use it, and validation must settle before its errors are read. A
        /// TimeoutException ends with the hang message; any other exception, including a cancel
        /// raised by IncrementOrCancel, ends with the not-sent message.
        /// </summary>
        private void BackgroundWorkOnLoad()
        {
            try
            {
                // Change notifications stay off for the whole run and are restored in the finally
                // block, even on failure or cancel.
                validationEngine.UnsubscribeForChanges();

                functionalSafetyLocker = new FunctionalSafetyLocker(editStore, onlineStore);
                command = new SendCommand(editStore, inMemoryStore, onlineStore, false, functionalSafetyLocker);

                // Empty and RCM modules are already excluded here; the list is sorted by slot only
                // for display.
                List<Module> filteredUpdates = FilterUpdatedModules();

                UI.Update(
                    () =>
                        {
                            progress.Items =
                                new ObservableCollection<Record>(
                                    filteredUpdates.OrderBy(r => r.SlotNumber).Cast<Record>().ToList());
                            // Each IncrementOrCancel call below advances the dialog by one step.
                            progress.TotalSteps = 4;
                        });

                WaitForPendingValidationsToClear();
                WaitForStoreToGoIdle();
                SetupSecurityValidation();
                CleanConfiguration();

                // The first pass keeps only Error and FSError advisories. Only when it finds none
                // is the configuration prepared and validated again in full, so warnings and infos
                // come only from the prepared configuration.
                if (ValidateConfiguration(true))
                {
                    filteredUpdates = PrepareConfiguration(filteredUpdates);
                    ValidateConfiguration();
                }
                // The lock gate runs whether or not the first validation pass found errors.
                FunctionalSafetyLockRack();
                SetupForCommit(filteredUpdates);
            }
            catch (TimeoutException ex)
            {
                ex.Log(ex.Message);

                UI.Update(
                        () =>
                            {
                                progress.IsNotNull().If(
                                    () =>
                                    {
                                        progress.CloseEnabled = true;
                                        progress.Message = "HangDetected".Translate();
                                        progress.Percent = 0;
                                    });
                            });
            }
            catch (Exception ex)
            {
                ex.Log("Send Config Failed");
                UI.Update(
                        () =>
                            {
                                progress.IsNotNull().If(
                                    () =>
                                    {
                                        progress.CloseEnabled = true;
                                        progress.Message = "ConfigWasNotSent".Translate();
                                        progress.Percent = 0;
                                    });
                            });
            }
            finally
            {
                validationEngine.SubscribeForChanges();
            }            
        }

        /// <summary>
        /// Chooses the dialog's end state, and the first matching branch wins. With no modules and
        /// no FS advisory there is nothing to send. Any Error, Info or FSError advisory gives the
        /// error state, and remaining Warning or FSInfo advisories give the warning state.
        /// Otherwise the modules become Updates and send is enabled.
        /// </summary>
        private void SetupForCommit(List<Module> filteredUpdates)
        {
            // FS advisories skip this branch even with no modules: zero modules plus one FSInfo
            // reaches the warning state, where send stays disabled.
            if (filteredUpdates.Count() == 0 && !progress.Errors.Any(a => IsAdvisoryType(a, AdvisoryType.FSError, AdvisoryType.FSInfo)))
            {
                UI.Update(
                    () =>
                    {
                        progress.CloseEnabled = true;
                        progress.CancelEnabled = false;
                        progress.Message = StringTable.Get("NothingToConfigure");
                        progress.Visibility = Visibility.Collapsed;
                        progress.ModuleVisibility = Visibility.Collapsed;
                        progress.Percent = 100;
                    });

                return;
            }

            if (progress.Errors.Any(a => IsAdvisoryType(a, AdvisoryType.Error, AdvisoryType.Info, AdvisoryType.FSError)))
            {
                ErrorPresentation();
                return;
            }
            if (progress.Errors.Any(a => IsAdvisoryType(a, AdvisoryType.Warning, AdvisoryType.Info, AdvisoryType.FSInfo)))
            {
                WarningInfoPresentation(filteredUpdates);
                return;
            }

            // Must be set before the send button is enabled, because the send action reads this
            // field.
            Updates = filteredUpdates;

            UI.Update(
                () =>
                {
                    // The <br/> markers in the table text become line breaks; the
                    // SafeConfigSendWarning text is used as is.
                    var message = StringTable.Get("ConfigSendWarning").Replace("<br/>", Environment.NewLine);
                    if (sendResource == Resource.SafeConfigSend)
                    {
                        message = StringTable.Get("SafeConfigSendWarning");
                    }

                    progress.SendConfigEnabled = true;
                    progress.CloseEnabled = true;
                    progress.CancelEnabled = false;
                    progress.Message = message;
                    progress.Visibility = Visibility.Collapsed;
                    progress.ModuleVisibility = Visibility.Visible;
                    progress.Percent = 0;
                    // TotalSteps becomes the module count for the send phase, where each processed
                    // state advances one step.
                    progress.ResetStep();
                    progress.TotalSteps = Updates.Count();
                });
        }

        /// <summary>
        /// Returns true when the advisory's type equals any listed type; with no types given it
        /// returns false.
        /// </summary>
        private bool IsAdvisoryType(Advisory advisory, params AdvisoryType[] types)
        {
            foreach (var type in types)
            {
                if (advisory.AdvisoryType == type)
                {
                    return true;
                }
            }

            return false;
        }

        private void WarningInfoPresentation(List<Module> filteredUpdates)
        {
            // With at least one changed module the advisory and module lists are shown and send is
            // enabled. Otherwise it shows the NothingToConfigureCommitDisabled text with send
            // disabled.
            Updates = filteredUpdates;
            bool haveChangedModules = Updates.Count() > 0;

            UI.Update(
                () =>
                {
                    var message = string.Empty; 

                    if (sendResource == Resource.SafeConfigSend)
                    {
                        message = StringTable.Get("SafeConfigSendWarning");
                    }

                    if (haveChangedModules)
                    {
                        message = StringTable.Get("ConfigSendWarning").Replace("<br/>", Environment.NewLine);
                        progress.ModuleVisibility = Visibility.Visible;
                        progress.SendConfigEnabled = true;
                        progress.CloseEnabled = true;
                        progress.CancelEnabled = false;
                    }
                    else
                    {
                        message = StringTable.Get("NothingToConfigureCommitDisabled");
                        progress.SendConfigEnabled = false;
                        progress.CloseEnabled = true;
                        progress.CancelEnabled = false;
                    }

                    progress.Message = message;
                    progress.Visibility = Visibility.Visible;
                    progress.Percent = 0;
                    progress.ResetStep();
                    progress.TotalSteps = Updates.Count();
                });
        }

        private void ErrorPresentation()
        {
            // Error state: the advisory list is shown and the module list hidden; only Close works
            // and send stays disabled.
            UI.Update(
                () =>
                    {
                        progress.CloseEnabled = true;
                        progress.CancelEnabled = false;
                        progress.Message = StringTable.Get("ValidationErrorsFound");
                        progress.Visibility = Visibility.Visible;
                        progress.ModuleVisibility = Visibility.Collapsed;
                        progress.Percent = 100;
                    });
        }

        private void WaitForStoreToGoIdle()
        {
            // Polls every 20 ms with no time limit; the wait ends only when IsBusy turns false,
            // then a step is counted.
            while (editStore.IsBusy)
            {
                System.Threading.Thread.Sleep(20);
            }

            IncrementOrCancel();
        }

        private void WaitForPendingValidationsToClear()
        {
            // Counts the step first, so a cancel is noticed before the wait; then it drops queued
            // validations and blocks until the engine is idle.
            IncrementOrCancel();
            validationEngine.ClearPendingValidations();
            validationEngine.WaitBusy();
        }

        /// <summary>
        /// When slot SAM2 of the online store holds a SAM module, it sets the static
        /// Module.PrimarySAMAdministratorPasswordSet from whether a configuration password exists.
        /// It then passes the matching edit-store SAM module to editStore.Update; samModule stays
        /// null when the online store has no such module.
        /// </summary>
        private void SetupSecurityValidation()
        {
            Module samModule = null;

            var allModules = onlineStore.All(new Module()).ToList();
            var onlineSam = allModules.Where(m => m.TypeId == ConfigurationRetrieve.SAM_TYPE_ID && m.SlotNumberUI == SAM2).FirstOrDefault();
            if (onlineSam.IsNotNull())
            {
                var listModules = editStore.All(new Module()).ToList();
                samModule = listModules.Where(m => m.TypeId == ConfigurationRetrieve.SAM_TYPE_ID && m.SlotNumberUI == SAM2).FirstOrDefault();
                var administratorPassword = securityManager.GetPassword(PasswordType.Config);
                Module.PrimarySAMAdministratorPasswordSet = false;
                if (administratorPassword.IsNotNullOrEmpty())
                {
                    Module.PrimarySAMAdministratorPasswordSet = true;
                }
            }

            editStore.Update(samModule);
        }

        private bool ValidateConfiguration(bool checkErrorsOnly = false)
        {
            // The engine's reference counter right after starting the cross checks is kept as the
            // total; while WaitBusy blocks, a poller with interval argument 100 keeps updating
            // PercentOfStep.
            validationEngine.ValidateCrossChecks();
            float totalValidations = validationEngine.ValidationReferenceCounter;

            using (var poller = new DisposablePoller(() =>
            {
                UI.Update(
                    () =>
                        {
                            // The expression equals the total divided by the current counter: with
                            // 200 at the start and 50 left, it sets 4.
                            progress.PercentOfStep = 1f / (validationEngine.ValidationReferenceCounter / totalValidations);
                        });
            }, 100, "Progress poller for validations"))
            {
                validationEngine.WaitBusy();
            }

            IncrementOrCancel();
            var localErrors = new List<Advisory>();
            // Null advisories are skipped; with checkErrorsOnly only Error and FSError are kept,
            // otherwise every advisory. Kept advisories get a trimmed message and a location from
            // the map.
            validationEngine.GetAllErrors().Each(advisory =>
            {
                if (advisory.IsNotNull())
                {
                    if (((checkErrorsOnly && ((advisory.AdvisoryType == AdvisoryType.Error) || (advisory.AdvisoryType == AdvisoryType.FSError))) || (!checkErrorsOnly)))
                    {
                        localErrors.Add(advisory);
                        advisory.Message = advisory.Message.Trim();
                        advisory.Location = GetLocation(advisory);
                    }
                }
            });
            // Sorting on padded numbers makes numeric parts compare by value, so Channel 2 sorts
            // before Channel 10.
            localErrors = localErrors.OrderBy(item => this.PadNumbers(item.Message)).ToList();

            UI.Update(
                () =>
                    {
                        // Replaces the whole list, so the full pass after preparation overwrites
                        // the errors-only list.
                        progress.Errors = new ObservableCollection<Advisory>(localErrors);
                    });

            // In errors-only mode, true means no Error or FSError exists; warnings do not count.
            return localErrors.Count == 0;
        }

        private string PadNumbers(string input)
        {
            // Pads every run of digits to ten characters with leading zeros, e.g. Slot 7 becomes
            // Slot 0000000007; longer runs stay as they are.
            return Regex.Replace(input, "[0-9]+", match => match.Value.PadLeft(10, '0'));
        }


        /// <summary>
        /// Runs the rack lock gate of the functional safety locker with this dialog's prompts: the
        /// user is asked for the lock file, which the locker verifies against the device's lock
        /// ids. A rejected lock file or any answer but yes cancels the send through the dialog's
        /// cancel command; otherwise the lock id is stamped on the modules that need it.
        /// </summary>
        private void FunctionalSafetyLockRack()
        {
            // Stays at yes when the gate never invokes the file callback, so the commit step below
            // is reached.
            var userChoice = ContinueResult.ContinueYesOption;
            bool samRejected = false;

            functionalSafetyLocker.FunctionalSafetyLockRackGate(
                () =>
                {
                    // The answer to the failure prompt is not used; only the rejection flag
                    // decides.
                    FunctionalSafetyLockFileFailedVerificationOptions();
                    samRejected = true;
                },
                () =>
                {
                    Module lockModule = null;
                    userChoice = FunctionalSafetyLockFileOptions();
                    if (userChoice == ContinueResult.ContinueYesOption)
                    {
                        // The file is asked for only after a yes; any other answer hands null to
                        // the gate.
                        lockModule = GetLockModuleFromLockFile();
                    }
                    return lockModule;
                });

            if (samRejected || userChoice == ContinueResult.CancelOption || userChoice == ContinueResult.ContinueNoOption)
            {
                progress.Cancel.Execute(string.Empty);
                return;
            }

            // Reached only when the file was accepted or never requested; the commit gets an empty
            // callback.
            functionalSafetyLocker.FunctionalSafetyLockRackCommit(() => { });
        }

        /// <summary>
        /// Returns null when the file dialog gives an empty path. A file that fails lock validation
        /// yields a module with a new random Id and RackId, so it carries no ids from any file.
        /// Otherwise, the first record of the stream is returned as a Module.
        /// </summary>
        private Module GetLockModuleFromLockFile()
        {
            Module lockModule = null;
            var path = UI.ShowOpenDialog("LockFileFormat".Translate(), "LoadFunctionalSafetyLockFile".Translate(), true);
            if (path != String.Empty)
            {
                using (FileStream stream = File.Open(path, FileMode.Open, FileAccess.Read))
                {
                    var metFile = new MetFile(MetFileType.Lock);
                    try
                    {
                        metFile.Validate(stream, true);
                    }
                    catch (System.InvalidOperationException)
                    {
                        UI.ShowMessage("SelectedFileIsNotLockFile".Translate(), MessageBoxImage.Hand);
                        return new Module() { Id = Guid.NewGuid(), RackId = Guid.NewGuid() };
                    }
                    // Records are read from the same stream after Validate. First throws
                    // InvalidOperationException when there are none, outside the try above, and
                    // the as cast gives null for a record that is not a Module.
                    var lockRecords = stream.ToObjects<Record>().Select(r => r as Module);
                    lockModule = lockRecords.First();
                }
            }
            return lockModule;
        }

        private Client.ViewModels.ContinueResult FunctionalSafetyLockFileOptions()
        {
            // Shows the lock file prompt modally with Cancel and LoadLockFile buttons. It returns
            // the Result the prompt holds after UI.Update returns; the close callback only closes
            // the prompt.
            NotificationPromptViewModel functionalSafetyTerms = null;
            var answer = ContinueResult.ContinueYesOption;
            functionalSafetyTerms = new Client.ViewModels.NotificationPromptViewModel(
               () => true,
               () =>
               {
                   UI.CloseDialog<INotificationPrompt>(false);
               },
               string.Empty,
               "Cancel".Translate(),
               "LoadLockFile".Translate(),
               string.Empty,null);

            functionalSafetyTerms.NotificationHeader = "FunctionalSafetyNotificationHeader".Translate();
            // The <br/> markers in the statement become line breaks.
            functionalSafetyTerms.NotificationStatement = "FunctionalSafetyStatement_LockFileRetrieval".Translate().Replace("<br/>", Environment.NewLine);

            UI.Update(() =>
            {
                ((Window)UI.GetWindow<INotificationPrompt>(functionalSafetyTerms)).ShowDialog();
                return;
            });
            answer = functionalSafetyTerms.Result;
            return answer;
        }

        private Client.ViewModels.ContinueResult FunctionalSafetyLockFileFailedVerificationOptions()
        {
            // Same prompt pattern, with only a Cancel button and the verification-failed texts;
            // its result is returned but the gate callback drops it.
            NotificationPromptViewModel functionalSafetyTerms = null;
            var answer = ContinueResult.ContinueYesOption;
            functionalSafetyTerms = new Client.ViewModels.NotificationPromptViewModel(
               () => true,
               () =>
               {
                   UI.CloseDialog<INotificationPrompt>(false);
               },
               string.Empty,
               "Cancel".Translate(),
               string.Empty,
               null,null);

            functionalSafetyTerms.NotificationHeader = "LockVerificationFailed".Translate();
            functionalSafetyTerms.NotificationStatement = "FunctionalSafetyStatement_LockFileVerificationFailed".Translate().Replace("<br/>", Environment.NewLine);

            UI.Update(() =>
            {
                ((Window)UI.GetWindow<INotificationPrompt>(functionalSafetyTerms)).ShowDialog();
                return;
            });
            answer = functionalSafetyTerms.Result;
            return answer;
        }

        private void CleanConfiguration()
        {
            // Delegates to SendCommand.Clean, so it must run after BackgroundWorkOnLoad creates
            // the command.
            command.Clean();
        }

        private List<Module> PrepareConfiguration(List<Module> current)
        {
            // The prepared modules become the dialog's item list in the order Prepare returns
            // them, and they replace the filtered list for commit setup.
            var prepared = command.Prepare(false);

            IncrementOrCancel();
            var listModules = prepared.ToList();
            progress.Items = new ObservableCollection<Record>(listModules.Cast<Record>().ToList());

            return listModules;
        }

        private void IncrementOrCancel()
        {
            // A raised cancel flag becomes an OperationCanceledException here; otherwise the
            // dialog advances one step.
            cancel.Throws<OperationCanceledException>("Configuration Send Canceled");

            UI.Update(
                () =>
                    {
                        progress.IncrementStep();
                    });
        }

        private void StartConfigSend(IEnumerable<Module> updates)
        {
            // Sends each prepared state inside one device transaction, and a failure on one slot
            // marks that module and moves on. After the loop the device is disconnected, and the
            // finally block sets the dialog to success or failure.
            var success = true;

            // Old per-module results are cleared so stale text is not shown for this run.
            updates.Each(update => update.ConfigurationSendError = string.Empty);

            UI.Update(
                () =>
                    {
                        progress.SendConfigEnabled = false;
                        progress.CloseEnabled = false;
                        progress.CancelEnabled = true;
                        progress.Message = "SendingConfiguration".Translate();
                    });

            try
            {
                using (selector.ActiveDevice.TransactionStart())
                {
                    // Each state pairs a module with a function that starts its message; a message
                    // is created only when the loop reaches it.
                    var states = command.Send((Device)selector.ActiveDevice);
                    foreach (var state in states)
                    {
                        // This check sits outside the per-slot try, so a cancel here reaches the
                        // outer handler and stops the loop.
                        cancel.Throws<OperationCanceledException>("Configuration Send Canceled");

                        try
                        {
                            ServiceMessage message = state.Item2();
                            // Stored so the cancel action can cancel this transfer.
                            currentMessage = message;
                            message.Progress += (percent) =>
                            {
                                UI.Update(
                                        () =>
                                            {
                                                progress.PercentOfStep = percent;
                                            });
                            };

                            // Blocks until the message finishes, before the slot is committed.
                            message.Wait();

                            SetMessage(updates, state.Item1, "SendingConfiguration".Translate());

                            if (command.CanCommit(state.Item1))
                            {
                                // The commit timeout is 3000 by default and 10000 for
                                // Resource.SafeConfigCommit; it is passed to the On helper
                                // together with the commit delegate.
                                var applicableTimeout = 3000;
                                if (commitResource == Resource.SafeConfigCommit)
                                {
                                    applicableTimeout = 10000;
                                }

                                8.On<Exception>(applicableTimeout, () =>
                                {
                                    // A cancel here is inside the per-slot try, so it is caught
                                    // below and marks the slot failed; the loop then goes on to
                                    // the next check.
                                    cancel.Throws<OperationCanceledException>("Configuration Send Canceled");
                                    // The commit is an empty stream written to the commit resource
                                    // for the module's slot.
                                    DeviceSelector.Selector.ActiveDevice
                                        .SetStream(commitResource, new MemoryStream(), state.Item1.SlotNumber).Wait(); // commit 
                                });
                            }

                            SetMessage(updates, state.Item1, "SendConfigurationComplete".Translate());
                        }
                        catch (Exception ex)
                        {
                            // Any slot failure, including a cancel during commit, sets the
                            // module's text and makes the run a failure without stopping other
                            // slots.
                            success = false;
                            var message = ConfigurationSendFailed.Translate();
                            SetMessage(updates, state.Item1, message);
                            ex.Log(message);
                        }
                        finally
                        {
                            // Runs for both outcomes, so the step count matches the states
                            // processed.
                            UI.Update(() => progress.IncrementStep());
                        }
                    }

                    #region force disconnect
                    // Rack and Ethernet connections get a hard disconnect; others a soft one.
                    bool hardDisconnect = DeviceSelector.Selector.ActiveDevice.ConnectionType == ConnectionType.Rack
                        || DeviceSelector.Selector.ActiveDevice.ConnectionType == ConnectionType.Ethernet;

                    if (DeviceSelector.Selector != null)
                    {
                        // The selector is marked disconnected after the send, and the device's
                        // service, if any, is asked to force a disconnect on the UI thread.
                        DeviceSelector.Selector.IsConnected = false;
                        var activeDevice = DeviceSelector.Selector.ActiveDevice;
                        if (activeDevice?.Service != null)
                        {
                            UI.Update(() => DeviceSelector.Selector.ActiveDevice.Service.ForceDisconnect(activeDevice.Id, hardDisconnect));
                        }
                    }
                    #endregion
                }
            }
            catch (OperationCanceledException oce)
            {
                // Cancel leaves success unchanged, so the finally block still reports success
                // unless a slot had already failed.
                Cancel(updates, oce);
            }
            catch (Exception ex)
            {
                // Failures outside the per-slot try, such as in TransactionStart or Send, mark the
                // run failed and post a notifier message.
                success = false;
                var message = StringTable.Get("SendConfigurationComplete");
                ex.Log(message);
                UI.Update(() => UI.Notifier.Notify = message);
            }
            finally
            {
                UI.Update(
                    () =>
                        {
                            if (success)
                            {
                                progress.CompleteSuccess = true;
                                progress.Message = StringTable.Get("SendConfigurationComplete");
                            }
                            else
                            {
                                progress.CompleteFailure = true;
                                progress.Message = ConfigurationSendFailed.Translate();
                            }

                            progress.Percent = 100;
                            progress.CancelEnabled = false;
                            progress.CloseEnabled = true;
                        });
            }
        }

        private static void SetMessage(IEnumerable<Module> updates, Module source, string message)
        {
            // Finds the first update with the same slot number as the source and sets its text
            // through UI.BeginUpdate; with no such module nothing happens.
            Module module = updates.FirstOrDefault(m => m.SlotNumber == source.SlotNumber);
            if (module != null)
            {
                UI.BeginUpdate(
                    () =>
                    {
                        module.ConfigurationSendError = message;
                    });
            }
        }

        private void Cancel(IEnumerable<Module> updates, OperationCanceledException oce)
        {
            // Logs the cancel. Then, on the UI thread, it writes Canceled into every module whose
            // Error is empty, keeping existing errors, posts the notifier message and closes the
            // dialog.
            oce.Log("Configuration Send Canceled");

            var message = StringTable.Get("Canceled");

            UI.Update(
                () =>
                    {
                        updates.Each(r => r.Error = r.Error.Equals(string.Empty) ? message : r.Error);
                        UI.Notifier.Notify = StringTable.Get("Canceled");
                        UI.CloseDialog<object>(false);
                    });
        }

        public List<Module> FilterUpdatedModules()
        {
            // Returns the edit store's modules in store order, minus the excluded templates below;
            // BackgroundWorkOnLoad uses this as the starting list to send.
            List<Module> modules = this.editStore.All(new Module()).ToList();
            
            List<Module> retUpdates = new List<Module>();

            modules.Each(
                m =>
                    {
                        this.inMemoryStore.Single<ModuleInformation>(m.Id);
                        Guid id = m.TemplateId;

                        // Don't add empty or RCM modules.
                        if (!id.Equals(ConfigurationRetrieve.EMPTY_MODULE_TEMPLATE_ID))
                        {                            
                            if (!m.TemplateId.Equals(ConfigurationRetrieve.RCM_TEMPLATE_ID))
                            {
                                retUpdates.Add(m);
                            }
                        }
                    });

            return retUpdates;
        }
    }
}
