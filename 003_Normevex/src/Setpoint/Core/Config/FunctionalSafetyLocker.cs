using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Client.ViewModels;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Threading;

namespace Setpoint.Core.Config
{
    public class FunctionalSafetyLocker
    {
        public Module LockFileModule;
        public IStore editStore;
        public IStore onlineStore;

        public FunctionalSafetyLocker(IStore editStore, IStore onlineStore)
        {
            this.editStore = editStore;
            this.onlineStore = onlineStore;
        }

        /// <summary>
        /// Returns false only after calling lockFailedAction. When lockFileRequstedAction is given,
        /// the prompts are skipped (their test mode) and that delegate supplies the lock file
        /// instead of the open-file dialog.
        /// </summary>
        public bool FunctionalSafetyLockRackGate(Action lockFailedAction, Func<Module> lockFileRequstedAction = null)
        {
            LockFileModule = null;
            Module lockFileModule = null;
            ContinueResult result;
            List<Guid> allOnlineFSIds;
            bool lockFailed = false;

            List<Module> AllModulesEdit = editStore.All<Module>(new Module()).ToList();
            Module primarySamModule = GetPrimarySAMModule(AllModulesEdit);
            List<Module> functionalSafetyModules = GetFunctionalSafetyModules(AllModulesEdit);

            // LoadLockFile is true only for a rack with safety modules where either nothing in
            // edit is locked or the online SAM shares no lock id with any online safety module;
            // otherwise the gate passes without asking.
            if (LoadLockFile(primarySamModule, functionalSafetyModules))
            {
                allOnlineFSIds = GetOnlineFunctionalSafetyIds(primarySamModule, functionalSafetyModules);

                // In test mode the prompt is skipped and treated as the yes answer.
                result = PresentLoadLockFile(lockFileRequstedAction.IsNotNull());

                if (result == ContinueResult.ContinueYesOption)
                {
                    if (lockFileRequstedAction.IsNull())
                    {
                        LockFileModule = GetLockModuleFromLockFile();
                        lockFileModule = LockFileModule;
                    }
                    else
                    {
                        lockFileModule = lockFileRequstedAction.Invoke();
                        LockFileModule = lockFileModule;
                    }
                }

                // This check also runs when the user answered no or cancel, so lockFileModule is
                // still null, validation fails and the failure prompt is shown before the gate
                // closes.
                if (!LockFileValid(allOnlineFSIds, lockFileModule, primarySamModule.IsNotNull() ? primarySamModule.IdOnline : Guid.Empty))
                {
                    result = PresentLockFileFailed(lockFileRequstedAction.IsNotNull());
                    lockFailed = true;
                    // Cleared so that GetLockId, which reads this field, never adopts a lock id
                    // from a file that failed validation.
                    LockFileModule = null;
                }

                if (lockFailed || result == ContinueResult.CancelOption || result == ContinueResult.ContinueNoOption)
                {
                    lockFailedAction.Invoke();
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Stamps one lock id onto every unlocked module and writes the changes silently;
        /// lockChangesCommitted runs only when something was written.
        /// </summary>
        public void FunctionalSafetyLockRackCommit(Action lockChangesCommitted)
        {
            List<Module> allModulesEdit = editStore.All<Module>(new Module()).ToList();
            List<Module> updates = new List<Module>();

            List<Module> functionalSafetyModules = GetFunctionalSafetyModules(allModulesEdit);

            if (IsFunctionalSafetyRack(functionalSafetyModules))
            {
                Module primarySamModule = GetPrimarySAMModule(allModulesEdit);
                Module secondarySamModule = GetSecondarySAMModule(allModulesEdit);

                List<Module> unlockedModules = GetUnlockedOnlineModules(primarySamModule, secondarySamModule, functionalSafetyModules);
                Guid lockId = GetLockId(primarySamModule, secondarySamModule, functionalSafetyModules);

                foreach (var module in unlockedModules)
                {
                    // A module already online under the chosen lock id needs no update.
                    if (module.RackIdOnline != lockId)
                    {
                        module.RackId = lockId;
                        updates.Add(module);
                    }
                }

                // Runs after the lock pass, so modules already in updates keep the lock id just
                // given to them.
                SyncNewEditModuleRackIdsWithOnline(updates, primarySamModule, functionalSafetyModules);

                if (updates.Any())
                {
                    editStore.UpdateManySilent(updates);
                    lockChangesCommitted.Invoke();
                }
            }
        }

        /// <summary>
        /// Only modules not already in updates are touched, so a lock id assigned by the commit is
        /// never overwritten with the online value.
        /// </summary>
        private static void SyncNewEditModuleRackIdsWithOnline(List<Module> updates, Module primarySamModule, List<Module> fsModules)
        {
            // If the RackIdOnline and RackId are equal, then there were no changes to the lock.
            // In this case it’s likely that a module has been added. The new module will have a
            // RackId set (the persisted locked value) and a RackIdOnline of empty.
            // Syncing RackIdOnline with RackId ensures there is no refresh prompt
            // when normevex.ui.app starts if the new module is not connected.
            // It also will cause an update to be sent to onlinestore on commit
            // which is required for setpoint.agent to distinguish between a module
            // that is intended to be locked and one that is not.
            // The module will be added to the edit store after this process is run.

            foreach (var fsm in fsModules.Where(fs => !updates.Any(up => up.Id == fs.Id)))
            {
                if (fsm.RackId == Guid.Empty)
                {
                    fsm.RackId = fsm.RackIdOnline;
                    updates.Add(fsm);
                }
            }

            if (!updates.Any(up => up.Id == primarySamModule.Id) && primarySamModule.RackId == Guid.Empty)
            {
                primarySamModule.RackId = primarySamModule.RackIdOnline;
                updates.Add(primarySamModule);
            }
        }

        /// <summary>
        /// Returns true only when no two modules share an online lock id. Two modules with an empty
        /// online id count as sharing one, so an all-unlocked rack returns false. An empty list
        /// returns true.
        /// </summary>
        public static bool AllOnlineLockIdsMismatched(List<Module> allModules)
        {
            bool allLockIdsMismatched = false;
            foreach (var mod in allModules)
            {
                if (allModules.Any(fsm => fsm.RackIdOnline == mod.RackIdOnline && fsm.Id != mod.Id))
                {
                    allLockIdsMismatched = true;
                    break;
                }
            }

            if (!allLockIdsMismatched)
            {
                return true;
            }
            return false;
        }

        public bool IsFunctionalSafetyRack(List<Module> fsModules)
        {
            if (fsModules.Count() == 0)
            {
                return false;
            }

            return true;
        }

        public List<Module> FunctionalSafetyLockRackCommitPreview()
        {
            // Works on a deep clone so the preview can assign RackId without changing modules held
            // by the edit store.
            var edit = editStore.All<Module>(new Module()).Clone(true);
            List<Module> AllModulesEdit = edit.ToList();
            List<Module> updates = new List<Module>();

            List<Module> functionalSafetyModules = GetFunctionalSafetyModules(AllModulesEdit);

            if (IsFunctionalSafetyRack(functionalSafetyModules))
            {
                Module primarySamModule = GetPrimarySAMModule(AllModulesEdit);
                Module secondarySamModule = GetSecondarySAMModule(AllModulesEdit);

                List<Module> unlockedModules = GetUnlockedOnlineModules(primarySamModule, secondarySamModule, functionalSafetyModules);

                if (unlockedModules.Any())
                {
                    Guid lockId = GetLockId(primarySamModule, secondarySamModule, functionalSafetyModules);

                    foreach (var module in unlockedModules)
                    {
                        if (module.RackIdOnline != lockId)
                        {
                            module.RackId = lockId;
                            updates.Add(module);
                        }
                    }
                }
            }

            return updates;
        }

        /// <summary>
        /// Collects the modules that must take the new lock id: anything with no online lock, and
        /// the whole rack when its online lock ids disagree or the SAM shares no lock with any
        /// safety module. Duplicates are removed by Id.
        /// </summary>
        public List<Module> GetUnlockedOnlineModules(Module primarySamModule, Module secondarySamModule, List<Module> functionalSafetyModules)
        {
            List<Module> unlockedModules = new List<Module>();

            if (functionalSafetyModules.Any())
            {
                // All modules will be unlocked if there's no rack lock.
                functionalSafetyModules.Each(fs =>
                {
                    if (fs.RackIdOnline == Guid.Empty)
                    {
                        unlockedModules.Add(fs);
                    }
                });

                if (primarySamModule.IsNotNull() && primarySamModule.RackIdOnline == Guid.Empty)
                {
                    unlockedModules.Add(primarySamModule);
                }

                if (secondarySamModule.IsNotNull() && secondarySamModule.RackIdOnline == Guid.Empty)
                {
                    unlockedModules.Add(secondarySamModule);
                }

                // If there are multiple rack lock ids among modules in the rack,
                // unlock them all.

                List<Module> allRackModules = new List<Module>();
                allRackModules.Append(functionalSafetyModules);
                allRackModules.Append(primarySamModule);
                allRackModules.Append(secondarySamModule);

                if (AllOnlineLockIdsMismatched(allRackModules))
                {
                    unlockedModules.Append(functionalSafetyModules);
                    unlockedModules.Append(primarySamModule);
                    unlockedModules.Append(secondarySamModule);
                }

                // If SAM's rack lock id isn't the same as one of the functional safety modules
                // don't lock the rack.
                if (primarySamModule.IsNotNull())
                {
                    if (!OnlineSAMMatchesAtLeastOneOnlineFSModule(primarySamModule, functionalSafetyModules))
                    {
                        unlockedModules.Add(primarySamModule);
                        unlockedModules.Append(functionalSafetyModules);
                        unlockedModules.Append(secondarySamModule);
                    }
                    else
                    {
                        // The modules in the rack lock are anything that shares the same Id as the SAM.
                        foreach (var fsm in functionalSafetyModules)
                        {
                            // A safety module locked online under any id other than the SAM's is
                            // pulled into the SAM's lock.
                            if (fsm.RackIdOnline != primarySamModule.RackIdOnline)
                            {
                                unlockedModules.Add(fsm);
                            }
                        }
                    }
                }            

                // A secondary SAM is unlocked unless its online lock id matches at least one
                // online safety module.
                if (secondarySamModule.IsNotNull() && !OnlineSAMMatchesAtLeastOneOnlineFSModule(secondarySamModule, functionalSafetyModules))
                {
                    unlockedModules.Add(secondarySamModule);
                }
            }

            return unlockedModules.DistinctBy(um => um.Id).ToList();
        }

        /// <summary>
        /// Picks the lock id in priority order: lock file when nothing is locked online, lock file
        /// when online ids all differ, the online SAM id when shared with a safety module, the lock
        /// file when it matches the SAM, any safety module's edit RackId, the SAM's edit RackId,
        /// and finally the SAM's own Id.
        /// </summary>
        public Guid GetLockId(Module primarySamModule, Module secondarySamModule, List<Module> functionalSafetyModules)
        {
            List<Module> allModules = new List<Module>();
            allModules.Append(functionalSafetyModules);
            allModules.Append(primarySamModule);
            allModules.Append(secondarySamModule);

            // No lock, but a lock file was retrieved, use it.
            if (LockFileModule.IsNotNull())
            {
                if (allModules.All(fs => fs.RackIdOnline == Guid.Empty))
                {
                    return LockFileModule.RackId;
                }
            }

            // If there's a lock file and not all the lock ids are the same,
            // add the modules with different lock ids into the same lock as the lock file.
            if (LockFileModule.IsNotNull() && AllOnlineLockIdsMismatched(allModules))
            {
                return LockFileModule.RackId;
            }

            // The most common scenario. The online SAM lock id is the same as at least
            // one online functional safety module then this id will be used.
            if (OnlineSAMMatchesAtLeastOneOnlineFSModule(primarySamModule, functionalSafetyModules))
            {
                return primarySamModule.RackIdOnline;
            }

            bool RackIdMatchedToSAM = false;

            if (LockFileModule.IsNotNull())
            {
                // If there's no lock and the SAM does have a lock id, use the lock id that was loaded
                // from the lock file. Unlock the SAM to quickly give user an indication there's
                // no rack lock.
                // The SAM lock id loaded from the file will include any modules,
                // locked or unlocked that do not match the SAM's lock id.
                if (primarySamModule.RackIdOnline == Guid.Empty)
                {
                    // In certain scenarios the LockFileModule.RackId will equal SAM's Id
                    // instead of SAM's RackId. In this case treat this the same as if
                    // LockFileModule.RackId matches the SAM's RackId.
                    RackIdMatchedToSAM = primarySamModule.Id == LockFileModule.RackId;
                }
                else
                {
                    // If the file's RackId matches the SAM's RackId, set the RackIdMatchToSAM flag.
                    RackIdMatchedToSAM = primarySamModule.RackIdOnline == LockFileModule.RackId;
                }
            }

            // This test determines if the SAM's RackId should be used even if
            // there's no online lock. If the loaded file's RackId matches the SAM's RackId
            // and none of the FS modules have an online lock, use the file's RackId.
            var noOnlineRackLocks = functionalSafetyModules.All(fs => fs.RackIdOnline != primarySamModule.RackIdOnline);
            // Non-short-circuit & is harmless here because every operand is already a computed
            // bool.
            if (LockFileModule.IsNotNull() & RackIdMatchedToSAM & noOnlineRackLocks)
            {
                return LockFileModule.RackId;
            }

            // Otherwise use an existing functional safety rack lock id.
            var rackLockFsm = functionalSafetyModules.Where(m => m.RackId != Guid.Empty).FirstOrDefault();

            if (rackLockFsm.IsNotNull())
            {
                return rackLockFsm.RackId;
            }            

            // Again only used if SAM has a lock. The lock file did not have a lock id
            // matching the SAM's lock id.
            if (primarySamModule.RackId != Guid.Empty)
            {
                return primarySamModule.RackId;
            }

            // At this point there is no lock file and nothing has been locked.
            return primarySamModule.Id;
        }

        public bool LoadLockFile(Module primarySamModule, List<Module> functionalSafetyModules)
        {
            if (!functionalSafetyModules.Any())
            {
                return false;
            }

            List<Module> functionalSafetyRackModules = new List<Module>();
            functionalSafetyRackModules.Append(primarySamModule);
            functionalSafetyRackModules.Append(functionalSafetyModules);

            // If all modules in the edit store haven't been locked,
            // do not load a lock file to avoid every module getting the same lock id.
            if (functionalSafetyRackModules.All(m => m.RackId == Guid.Empty))
            {
                return true;
            }

            // If online SAM's rack lock id is not found in any online safety modules,
            // scenario indicates that the SAM has been replaced and the user would like to
            // re-establish the settings.
            if (!OnlineSAMMatchesAtLeastOneOnlineFSModule(primarySamModule, functionalSafetyModules))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// An empty online id on the SAM never counts as a match, even when safety modules are also
        /// empty.
        /// </summary>
        private bool OnlineSAMMatchesAtLeastOneOnlineFSModule(Module primarySamModule, List<Module> functionalSafetyModules)
        {
            if (primarySamModule.RackIdOnline == Guid.Empty)
            {
                return false;
            }
            else
            {
                foreach (var fsm in functionalSafetyModules)
                {
                    if (primarySamModule.RackIdOnline == fsm.RackIdOnline)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private Module GetPrimarySAMModule(List<Module> allModulesEdit)
        {
            // The primary SAM is the SAM-type module in UI slot 2; the secondary is in slot 3.
            // Either may be null when absent.
            return allModulesEdit.Where(m => m.IsNotNull() && m.TypeId == ConfigurationRetrieve.SAM_TYPE_ID && m.SlotNumberUI == ConfigurationRetrieve.PrimarySAMSlotUI).FirstOrDefault();
        }

        private Module GetSecondarySAMModule(List<Module> allModulesEdit)
        {
            return allModulesEdit.Where(m => m.IsNotNull() && m.TypeId == ConfigurationRetrieve.SAM_TYPE_ID && m.SlotNumberUI == ConfigurationRetrieve.SecondarySAMSlotUI).FirstOrDefault();
        }

        public static List<Module> GetFunctionalSafetyModules(List<Module> allModulesEdit)
        {
            return allModulesEdit.Where(m => m.IsNotNull() && ModuleType.IsFunctionalSafetyModule(m)).ToList();
        }

        /// <summary>
        /// Returns an empty list when there is no primary SAM, so a lock file can then only
        /// validate through the SAM id argument.
        /// </summary>
        private List<Guid> GetOnlineFunctionalSafetyIds(Module primarySamModule, List<Module> fsModules)
        {
            List<Guid> allFSIds = new List<Guid>();

            if (primarySamModule.IsNotNull())
            {
                allFSIds.Add(primarySamModule.RackIdOnline);

                fsModules.Each(hfs =>
                {
                    allFSIds.Add(hfs.RackIdOnline);
                });
            }

            return allFSIds;
        }

        /// <summary>
        /// The file is valid when its RackId equals a non-empty online lock id of the SAM or a
        /// safety module, or equals the SAM's online id.
        /// </summary>
        private bool LockFileValid(List<Guid> allOnlineFSIds, Module fileResult, Guid primarySAMOnlineId)
        {
            if (fileResult.IsNull())
            {
                //canceled file dialog or no file found
                return false;
            }

            bool lockFileValid = false;

            foreach (var fsid in allOnlineFSIds)
            {
                if (fsid == fileResult.RackId && fsid != Guid.Empty)
                {
                    lockFileValid = true;
                    break;
                }
            }

            bool primarySAMLockValid = false;
            // This test has no empty-id guard, so a file RackId of Guid.Empty passes when the SAM
            // has no online lock.
            if (primarySAMOnlineId == fileResult.RackId)
            {
                primarySAMLockValid = true;
            }

            if (lockFileValid || primarySAMLockValid)
            {
                return true;
            }

            return false;
        }

        private Module GetLockModuleFromLockFile()
        {
            Module moduleResult = null;
            // An empty path means the dialog was cancelled, and null is returned.
            string location = UI.ShowOpenDialog("LockFileFormat".Translate(), "LoadFunctionalSafetyLockFile".Translate(), true);

            if (location != string.Empty)
            {
                using (var fileStream = System.IO.File.Open(location, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    var metFile = new MetFile(MetFileType.Lock);

                    try
                    {
                        metFile.Validate(fileStream, true);
                    }
                    catch (InvalidOperationException)
                    {
                        UI.ShowMessage("SelectedFileIsNotLockFile".Translate(), System.Windows.MessageBoxImage.Hand);
                        // The only way this module will have no rack locks is if the selected file is not
                        // a lock file because there must be a FSM to even call the dialog to request this method.
                        return new Module() { Id = Guid.NewGuid(), RackId = Guid.NewGuid() };
                    }

                    // Only the first object read from the file is used, cast to Module.
                    moduleResult = fileStream.ToObjects().Select(r => r as Module).First();
                }
            }

            return moduleResult;
        }

        private ContinueResult PresentLoadLockFile(bool testMode)
        {
            var result = ContinueResult.ContinueYesOption;

            if (!testMode)
            {
                NotificationPromptViewModel functionalSafetyTerms = null;

                Func<bool> continueAction = () =>
                {
                    return true;
                };

                Action cancelAction = () =>
                {
                    UI.CloseDialog<INotificationPrompt>(false);
                };

                functionalSafetyTerms = new NotificationPromptViewModel(continueAction, cancelAction, string.Empty, "Cancel".Translate(), "LoadLockFile".Translate(), string.Empty);

                functionalSafetyTerms.NotificationHeader = "FunctionalSafetyNotificationHeader".Translate();
                functionalSafetyTerms.NotificationStatement = "FunctionalSafetyStatement_LockFileRetrieval".Translate().Replace("<br/>", Environment.NewLine);

                // The dialog is shown modally through the UI dispatcher, so Result is read only
                // after it closes.
                UI.Update(() =>
                {
                    (UI.GetWindow<INotificationPrompt>(functionalSafetyTerms) as System.Windows.Window).ShowDialog();
                }, priority: DispatcherPriority.Normal);

                result = functionalSafetyTerms.Result;
            }

            return result;
        }

        private ContinueResult PresentLockFileFailed(bool testMode)
        {
            var result = ContinueResult.ContinueYesOption;

            if (!testMode)
            {
                NotificationPromptViewModel functionalSafetyTerms = null;

                Func<bool> continueAction = () =>
                {
                    return true;
                };

                Action cancelAction = () =>
                {
                    UI.CloseDialog<INotificationPrompt>(false);
                };

                functionalSafetyTerms = new NotificationPromptViewModel(continueAction, cancelAction, string.Empty, "Cancel".Translate(), string.Empty, null);

                functionalSafetyTerms.NotificationHeader = "LockVerificationFailed".Translate();
                functionalSafetyTerms.NotificationStatement = "FunctionalSafetyStatement_LockFileVerificationFailed".Translate().Replace("<br/>", Environment.NewLine);

                UI.Update(() =>
                {
                    (UI.GetWindow<INotificationPrompt>(functionalSafetyTerms) as System.Windows.Window).ShowDialog();
                }, priority: DispatcherPriority.Normal);

                result = functionalSafetyTerms.Result;
            }

            return result;
        }
    }
}
