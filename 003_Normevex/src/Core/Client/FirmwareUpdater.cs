/*
 * Runs firmware, personality or metadata upgrades on a list of modules through the device picked
 * by the selector, and fills each module's upgrade status for display. Go orders the modules,
 * splits some out, and hands them to RunSteps. RunSteps drives the fixed list of weighted steps,
 * and Step runs one step across every module, with retries, before the next step starts. A module
 * that fails a step is removed from the shared list, so later steps skip it. Shared state includes
 * the current upgrade type, SAMUpdateExists and the message in flight, which Cancel stops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Normevex.Core.CommunicationDevice;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Wcf;
using Normevex.Core.Model;
using System.IO;
using System.Windows.Threading;

namespace Normevex.Core.Client
{
	//item1 is a method to execute to perform a specific action.
	//item2 is the result assumed for the module when the action never succeeds.
	//item3_is the weighted step number for the upgrade.  instead of giving each step a flat step number the steps are weighted by how long they take to execute
	public class FirmwareUpdater : IFirmwareUpdater
	{
		/// <summary>
		/// Slot numbers that ReOrderUpdates moves to the end of the update list; the license option
		/// names below are StringTable keys used by LoadEnabledLicenseOptions.
		/// </summary>
		public const int SAM1 = 1;
		public const int SAM2 = 2;
		public const string LicenseOptionCmsDac = "LicenseOptionCmsDac";
		public const string LicenseOptionCmsSd = "LicenseOptionCmsSd";
		public const string LicenseOptionCmsHd = "LicenseOptionCmsHd";
		public const string LicenseOptionSerialModbus = "LicenseOptionSerialModbus";
		/// <summary>
		/// The upgrade sequence, in order; Step runs each entry on every module before the next
		/// entry is started.
		/// </summary>
		private List<Tuple<Func<ModuleInformation, IProgress, bool>, bool, int>> steps;
		private IDeviceSelector selector;
		private UpgradeTypes upgradeType;
		private bool silent;
		/// <summary>
		/// The transfer started by the latest SendImage, kept only so Cancel can stop it.
		/// </summary>
		private ServiceMessage current_message;
		private IAvailableRevision available_revision;
		//need to know the SAM update type
		//need to keep track of sam local or usb update
		public bool SAMUpdateExists = false;

		public UpgradeTypes UpgradeType
		{
			get
			{
				return upgradeType;
			}
			set
			{
				upgradeType = value;
			}
		}

		public int StepRetries
		{
			get;
			set;
		}

		public int StepTimeout
		{
			get;
			set;
		}

		private bool prohibitFirmwareDowngrades = true;

		public FirmwareUpdater(IDeviceSelector selector, IAvailableRevision available_revision, bool prohibitFirmwareDowngrades)
		{
			// StepTimeout is both the delay-step pause and, doubled, the 4000 ms sleep between
			// retries, so 30 failed attempts cost about 120 s per module per step.
			StepTimeout = 2 * 1000;
			StepRetries = 30;

			// Captured by the delay lambdas: each delay step passes its flag to Unless and then
			// sets it, so the flag is false only for the first module of a run; the first step
			// clears run_once1 to run_once4, but not once_meta.
			bool run_once1 = false;
			bool run_once2 = false;
			bool run_once3 = false;
			bool run_once4 = false;
			bool once_meta = false;

			Action delay = () =>
			{
				Thread.Sleep(StepTimeout);
			};

			this.selector = selector;
			this.available_revision = available_revision;
			this.prohibitFirmwareDowngrades = prohibitFirmwareDowngrades;

			// Weights add up to 43, which Count returns. The firmware commit entry is the only one
			// whose fallback result is true, so a module is never dropped at that step. Metadata
			// send, commit and validate pass allow_downgrade false, so an older metadata image is
			// skipped.
			steps = new List<Tuple<Func<ModuleInformation, IProgress, bool>, bool, int>>
				{
					Tuple.Create<Func<ModuleInformation, IProgress, bool>, bool, int>((m,p) => {run_once1 = false; run_once2 = false; run_once3 = false; run_once4 = false; return true;},false ,0), //reset flags 
					Tuple.Create<Func<ModuleInformation, IProgress, bool>, bool, int>((m,p) => SendImage(m, p, upgradeType), false, 20),
					Tuple.Create<Func<ModuleInformation, IProgress, bool>, bool, int>((m,p) => {run_once1.Unless(delay); run_once1 = true; return true;},false,1), //give the device time to process the image 
				    Tuple.Create<Func<ModuleInformation, IProgress, bool>, bool, int>((m,p) => CommitImage(m, p, UpgradeType), true, 1),
					Tuple.Create<Func<ModuleInformation, IProgress, bool>, bool, int>((m,p) => {run_once2.Unless(delay); run_once2 = true; return true;},false,1), //give the device time to process the commit
					Tuple.Create<Func<ModuleInformation, IProgress, bool>, bool, int>((m,p) => ValidateImage(m, p, UpgradeType), false, 5),
					Tuple.Create<Func<ModuleInformation, IProgress, bool>, bool, int>((m,p) => {run_once3.Unless(delay); run_once3 = true; return true;},false, 1), //give the device time to process the validate
					Tuple.Create<Func<ModuleInformation, IProgress, bool>, bool, int>((m,p) => SendImage(m, p, UpgradeTypes.Metadata, false), false, 5),
					Tuple.Create<Func<ModuleInformation, IProgress, bool>, bool, int>((m,p) => {run_once4.Unless(delay); run_once4 = true; return true;},false ,1), //give the device time to process the image 
					Tuple.Create<Func<ModuleInformation, IProgress, bool>, bool, int>((m,p) => CommitImage(m, p, UpgradeTypes.Metadata, false), false, 1),
					Tuple.Create<Func<ModuleInformation, IProgress, bool>, bool, int>((m,p) => {once_meta.Unless(delay); once_meta = true; return true;},false ,1), //give the device time to process the commit
					Tuple.Create<Func<ModuleInformation, IProgress, bool>, bool, int>((m,p) => ValidateImage(m, p, UpgradeTypes.Metadata, false), false, 5),
					Tuple.Create<Func<ModuleInformation, IProgress, bool>, bool, int>(SetSuccess, false, 1),
				};
		}

		/// <summary>
		/// Joins every available upgrade as translated part-number name and revision, each preceded
		/// by nine spaces; Trim removes the leading run.
		/// </summary>
		public string GetRevisions(UpgradeTypes types)
		{
			return available_revision.GetAvailableUpgrades(types).Aggregate(string.Empty, (r, pair) =>
				r + "         " + $"_{pair.Key}".Translate() + " : " + pair.Value.Item1).Trim();
		}

		/// <summary>
		/// Picks the module's revision string for the given type; any type without its own case,
		/// for example an unlisted value, falls back to the firmware revision.
		/// </summary>
		public static string LoadDisplayRevision(ModuleInformation info, UpgradeTypes type)
		{
			var result = string.Empty;
			switch (type)
			{
				case UpgradeTypes.Firmware:
				default:
					result = info.FirmwareRevision;
					break;
				case UpgradeTypes.Personality:
					result = info.PersonalityRevision;
					break;
				case UpgradeTypes.BootLoader:
					result = info.BootLoaderRevision;
					break;
				case UpgradeTypes.Metadata:
					result = info.MetadataRevision;
					break;
				case UpgradeTypes.OSRevision:
					result = info.OSRevision;
					break;
			}
			return result;
		}

		/// <summary>
		/// Builds a comma-separated list of translated names for the enabled options, in the fixed
		/// order below; if CmsSD and SerialModbus are set, it yields their two names joined by ",
		/// ", and it yields an empty string when none is set.
		/// </summary>
		public static string LoadEnabledLicenseOptions(ModuleInformation info)
		{
			var result = string.Empty;
			var cnt = 0;
			List<Tuple<bool, string>> RevisionDisplayOrder = new List<Tuple<bool, string>>();
			RevisionDisplayOrder.Add(new Tuple<bool, string>(info.CmsLicense, LicenseOptionCmsDac));
			RevisionDisplayOrder.Add(new Tuple<bool, string>(info.CmsSDLicense, LicenseOptionCmsSd));
			RevisionDisplayOrder.Add(new Tuple<bool, string>(info.CmsHDLicense, LicenseOptionCmsHd));
			RevisionDisplayOrder.Add(new Tuple<bool, string>(info.SerialModbusSupported, LicenseOptionSerialModbus));

			foreach (var licenseItem in RevisionDisplayOrder)
			{
				if (licenseItem.Item1)
				{
					if (cnt > 0) result = result + ", ";
					result = result + StringTable.Get(licenseItem.Item2);
					cnt++;
				}
			}
			return result;
		}

		/// <summary>
		/// Sums the step weights (43); this does not depend on how many modules are updated.
		/// </summary>
		public int Count()
		{
			return steps.Aggregate(0, (old, next) => old + next.Item3);
		}

		/// <summary>
		/// Sets the shared upgrade type and silent flag, reorders the list, takes out special
		/// modules, and returns false if any module failed in any run.
		/// </summary>
		public bool Go(ref bool cancel, List<ModuleInformation> updates, UpgradeTypes upgradeType, IProgress progress = null, bool silent = false, string progressMessage = "")
		{
			var result = true;

			this.silent = silent;
			UpgradeType = upgradeType; //we should really only be updating one firmware type at a time
			ReOrderUpdates(updates, selector.ActiveDevice);
			// Modules numbered above 100 are removed from the list before stepping and are not
			// passed to RunSteps here.
			var monitors = updates.Where(m => m.Number > 100 ).ToList();            

			monitors.Each(o => updates.Remove(o));

			//get old september monitors
			var oldsept_monitors = updates.Where(m => m.FirmwareMajorRevision < 2 && m.IsMonitor).ToList();
			// Monitors on firmware major revision below 2 each get their own full run of the step
			// list, one at a time, with a prompt to move the cable unless silent.
			oldsept_monitors.Each(o => updates.Remove(o));

			foreach (var first in oldsept_monitors)
			{
				if(!silent)
					UI.ShowMessage<IProgressViewer>($"Firmware Revision 1.X require special upgrade proceedures.  Please move USB Cable to slot {first.NumberUI} and press OK to continue");
				if (!RunSteps(ref cancel, new List<ModuleInformation> { first }, progress))
				{
					result = false;
				}
			}

			// Runs the remaining modules together; this runs even if an earlier single-module run
			// failed.
			if (!RunSteps(ref cancel, updates, progress))
			{
				result = false;
			}
			if (!result)
				Log.AtWarning("Overall Firmware Update Failed");
			return result;
		}

		/// <summary>
		/// Refreshes each record's error text, available revisions, apply flags and display fields;
		/// it does nothing if no upgrades are available for the current type, and it does all its
		/// work inside UI.Update.
		/// </summary>
		public void LoadAvailableFirmware(IList<Record> items)
		{
			//erase messages
			var availableFirmware = available_revision.GetAvailableUpgrades(UpgradeType);
			if (availableFirmware != null)
			{
				Action bg = () =>
				{
					// Iterates over a copy of the list, and each item is cast to
					// ModuleInformation.
					new List<Record>(items).Each(r =>
					{
						var info = r as ModuleInformation;
						info.Error = string.Empty;
						var metadata = available_revision.GetAvailable(UpgradeTypes.Metadata, info.FirmwarePartNumber);
						if (metadata != null)
						{
							info.AvailableMetadataRevision = metadata.Item1;
						}
						// Modules whose part number has no available image get the no-upgrade
						// message and cannot be applied.
						if (availableFirmware.ContainsKey(info.FirmwarePartNumber))
						{
							if (availableFirmware.ContainsKey(info.FirmwarePartNumber))
								info.AvailableRevision = availableFirmware[info.FirmwarePartNumber].Item1;

							var fwprops = UpgradeActions(info, UpgradeType);
							var metaprops = UpgradeActions(info, UpgradeTypes.Metadata);

							// When a metadata upgrade applies, the firmware message still wins if
							// firmware also needs an upgrade; otherwise the firmware message is
							// shown. If fwprops is null, the error stays empty.
							if (fwprops.IsNotNull())
							{
								if (metaprops.IsNotNull() && metaprops.Item1)
								{
									if (fwprops.Item1)  //if firmware upgrade available, show error saying update firmware first 
									{
										info.Error = fwprops.Item2;
									}
									else
									{
										info.Error = metaprops.Item2;
									}
								}	
								else
								{
									info.Error = fwprops.Item2;
								}
							}

							// The module can be applied when either firmware or metadata reports
							// an action, including an allowed downgrade.
							if ((fwprops.IsNotNull() && fwprops.Item1 )
								|| (metaprops.IsNotNull() && metaprops.Item1 )
								)
							{
								info.CanApply = true;
								info.Apply = true;
							}
							else
							{
								info.CanApply = false;
								info.Apply = false;
							}
						}
						else
						{
							info.Error = "NoFirmwareUpgradeAvailable".Translate();
							info.CanApply = false;
							info.Apply = false;
							info.AvailableRevision = string.Empty;
						}
						info.DisplayRevision = LoadDisplayRevision(info, UpgradeType);
						info.EnabledLicenseOptions = FirmwareUpdater.LoadEnabledLicenseOptions(info);
					});
				};

				UI.Update(bg);
			}
		}

		/// <summary>
		/// Starts total_steps at the module count so that Step can add progress increments for
		/// modules removed by earlier failures; every step runs even after one fails.
		/// </summary>
		private bool RunSteps(ref bool cancel, List<ModuleInformation> updates, IProgress progress)
		{
			var result = true;
			var total_steps = updates.Count;            

			foreach (var step in steps)
			{
				if (!Step(step, string.Empty, "FirmwareUpgradeFailed", ref cancel, progress, updates, total_steps, StepRetries, StepTimeout * 2))
				{
					result = false;
				}
			}
			return result;
		}

		/// <summary>
		/// SAM only needs to report a success
		/// </summary>
		private bool SetSuccess(ModuleInformation info, IProgress progress)
		{
            // Last step, reached only by modules that survived every earlier step; SAM updates on
            // a rack cannot be verified, so the user is asked to confirm.
            if (selector.ActiveDevice.ConnectionType == ConnectionType.Rack && SAMUpdateExists)
			{
				UI.Update(() =>
				{
					info.Error = "Manually confirm firmware update success. Allow 5 minutes for system to reboot.";
				});
			}
			else
			{
				UI.Update(() =>
				{
					info.Error = "Up to date";
				});
			}

			return true;
		}

		/// <summary>
		/// Returns true whether or not an image was sent; only an exception, such as a failed map
		/// lookup or transfer, makes Step retry.
		/// </summary>
		private bool SendImage(ModuleInformation info, IProgress progress, UpgradeTypes type, bool allow_downgrade = true)
		{
			Log.AtDebug("FirmwareUpdater::SendImage::Begin::" + info.Number);
			var available = available_revision.GetAvailable(type, info.FirmwarePartNumber);
			
			// Skips the send when there is no image or the revision is not valid: it is the same
			// revision, or it is older and allow_downgrade is false.
			if ((available != null) && (IsValidUpgrade(allow_downgrade, available.Item1, LoadDisplayRevision( info, type))))
			{
				UI.Update(() =>
				{
					progress.Message = string.Format(StringTable.Get("FirmwareUpgradeForSlot"), info.NumberUI);
				});
				UI.Update(() =>
				{
					info.Error = "Sending Image";
				});

				// The stream is sent to the image resource from resourceUpgradesMap, and Wait
				// blocks until the transfer ends; the transaction and file are disposed
				// afterwards.
				using (selector.ActiveDevice.TransactionStart())
				using (var stream = available_revision.GetFile(available.Item2))
				{                    
                    current_message = selector.ActiveDevice.SetStream(resourceUpgradesMap[type].Item1, stream, info.Number);
					// The progress handler is attached after SetStream returns.
					current_message.Progress += (percent) => 
                    {
						UI.Update(()=> { progress.PercentOfStep = percent; });
	                };
					current_message.Wait();                    
				}

			}
			Log.AtDebug("FirmwareUpdater::SendImage::End::" + info.Number);
			return true;
		}

		/// <summary>
		/// Sends an empty stream to the commit resource, then always returns true: failures are
		/// logged and swallowed so validation still runs.
		/// </summary>
		private bool CommitImage(ModuleInformation info, IProgress progress, UpgradeTypes upgradeType, bool allow_downgrade = true, bool update_ui = true)
		{
			Tuple<Resource, Resource> resource;
			Tuple<string, string> available;

			try
			{
			    resource = resourceUpgradesMap[upgradeType];
                available = available_revision.GetAvailable(upgradeType, info.FirmwarePartNumber);
				// A firmware commit is always allowed; for other types, the system revision must
				// be at least 2.1, so 2.0 skips a metadata commit while 2.1 or 3.0 sends it.
				if (resource.Item2 == Resource.FirmwareCommit || (info.SystemMajorRevision == 2 && info.SystemMinorRevision >= 1) || (info.SystemMajorRevision > 2))
				{
					// Personality maps image and commit to the same resource, so it never gets a
					// separate commit.
					if (resource.Item1 != resource.Item2 && available.IsNotNull() && IsValidUpgrade(allow_downgrade, available.Item1, LoadDisplayRevision(info, upgradeType)))
					{
						if (update_ui)
						{
							UI.Update(() =>
							{
								progress.Message = string.Format(StringTable.Get("FirmwareUpgradeConfirmation"), info.NumberUI);
								info.Error = "Committing Image";
							});
						}

						selector.ActiveDevice.SetStream(resource.Item2, new MemoryStream(), info.Number).Wait();
					}
				}
			}
			catch (Exception ex)
			{
				ex.Log("Commit Failed, continuing with validate");
				// fail silently
			}
			return true;
		}

		/// <summary>
		/// Reads the module back and succeeds only when its revision equals the available one; a
		/// false result makes Step retry and, after all retries, drop the module.
		/// </summary>
		private bool ValidateImage(ModuleInformation info, IProgress progress, UpgradeTypes upgradeType, bool allow_downgrade = true)
		{
			UI.Update(() =>
			{
				progress.Message = string.Format(StringTable.Get("FirmwareValidation"), info.NumberUI);
				info.Error = "Validating";
			});
			var available = available_revision.GetAvailable(upgradeType, info.FirmwarePartNumber);
			if ((available != null) && (IsValidUpgrade(allow_downgrade, available.Item1, LoadDisplayRevision(info, upgradeType))))
			{
                // A rack SAM update returns success without reading back; its error text is set
                // here directly rather than through UI.Update.
                if (selector.ActiveDevice.ConnectionType == ConnectionType.Rack && SAMUpdateExists)
				{
					info.Error = "Manual Firmware Confirmation Required";					
					return true;
				}
				else
				{
					// The first returned record with the same slot number is used; if none is
					// found, the step fails.
					var infos = selector.ActiveDevice.Get(Resource.ManufacturingInformation, info.Number, new List<Record>())
					.Select(r => r as ModuleInformation);
					var module = infos.FirstOrDefault(m => m.Number == info.Number);
					var done = module.IsNotNull() && LoadDisplayRevision(module, upgradeType) == available.Item1;
					if (module != null)
					{
						// Re-sends the commit quietly while the revision still differs; once it
						// matches, IsValidUpgrade sees an equal revision and the commit is
						// skipped.
						CommitImage(module, progress,  upgradeType, allow_downgrade, false);
					}
					return done;
				}
			}
			return true;

		}

		/// <summary>
		/// Runs one step on each remaining module, retrying up to retries times with sleep ms
		/// between failed attempts; it returns false if any module failed, and removes those
		/// modules from updates.
		/// </summary>
		private bool Step(Tuple<Func<ModuleInformation, IProgress, bool>, bool, int> step, string message, string error_id, ref bool cancel, IProgress progress, IList<ModuleInformation> updates, int total_steps, int retries = 12, int sleep = 4000)
		{
			var result = true;

			UI.Update(() => { progress.Message = message; });
			progress.StepWeight(step.Item3);
			// Adds one increment per module already dropped; for example, with 3 modules and 1
			// removed earlier, it adds 1 here and the loop below adds 2.
			if (total_steps > updates.Count)
			{
				Action a = () =>
				{
					(total_steps - updates.Count).Times(i => progress.IncrementStep()); //add increments for items that are not there.
				};
				UI.Update(a);
			}

			// Iterates over a copy because failed modules are removed from updates inside the
			// loop.
			foreach (var info in new List<ModuleInformation>(updates))
			{
				Exception ex = null;
				// Starts from the step's fallback result, so a true fallback counts as success
				// even if every attempt fails.
				var result_of_execution = step.Item2;

				for (var i = 0; i < retries; i++)
				{
					// Cancellation is checked before every attempt, and the exception propagates
					// out of Go.
					cancel.Throws<OperationCanceledException>("Firmware Upgrade Canceled");
					try
					{
						if (step.Item1(info, progress))
						{
							result_of_execution = true;
							break;
						}
					}
					catch (Exception e)
					{
						ex = e;
						Log.AtDebug("Step Intermediate Exception: " + e.Message);
					}
					// Reached only after a false result or an exception; success breaks out before
					// this sleep.
					Thread.Sleep(sleep); // give the device more time to process prior calls
				}

				// Only the last exception is kept and logged.
				if (!result_of_execution)
				{
					result = false;
					var failed_message = error_id.Translate();
					updates.Remove(info);
					UI.Update(() => { info.Error = failed_message; });
					if (ex.IsNotNull())
					{
						ex.Log(failed_message);
					}
				}
                
				UI.Update(() => { progress.IncrementStep(); });
			}
			return result;
		}

		/// <summary>
		/// Moves SAM2, then SAM1, to the end, and then moves the connected device's slot to the
		/// very end, so the module carrying the connection is updated last.
		/// </summary>
		private void ReOrderUpdates(List<ModuleInformation> updates, CommunicationDevice.IDevice connectedDevice)
		{
			try
			{
				//sam should always move to the back
				var sam = updates.FirstOrDefault(m => m.Number == SAM1);
				var sam2 = updates.FirstOrDefault(m => m.Number == SAM2);

				//always update sam last
				if (sam2.IsNotNull() )
				{
					updates.Remove(sam2);
					updates.Add(sam2);
				}
				if(sam.IsNotNull())
				{
					updates.Remove(sam);
					updates.Add(sam);
				}
				// SAMUpdateExists is only ever set here, never cleared.
				if (sam.IsNotNull() && sam.Type.Id == ConfigurationRetrieve.SAM_TYPE_ID || 
					sam2.IsNotNull() && sam2.Type.Id == ConfigurationRetrieve.SAM_TYPE_ID)
				{
					SAMUpdateExists = true;
				}
				//move connected dev to back of list
				if (connectedDevice.IsNotNull())
				{
					var matchingModuleInfo = updates.Find(m => m.Number == connectedDevice.SlotNumber);
					if (matchingModuleInfo.IsNotNull())
					{
						updates.Remove(matchingModuleInfo);						
						updates.Add(matchingModuleInfo);
					}
				}
			}
			catch (Exception ex)
			{
				// On any failure, marks every module with the send-failed message and rethrows,
				// which aborts Go.
				ex.Log("Failed to reorder");
				var message = StringTable.Get("FirmwareUpgradeSendFailed");
				foreach (var update in updates)
				{
					UI.Update(() => { update.Error = message; });
				}
				throw new Exception("Error in ReOrdering of updates", ex);
			}
		}
		
		/// <summary>
		/// Returns whether an action applies and the message to show, or null when there is no
		/// image for the part or no rule matches.
		/// </summary>
		private Tuple<bool, string> UpgradeActions(ModuleInformation module, UpgradeTypes type)
		{
			Tuple<bool, string> result  = null;
			string message = "";
			var available = available_revision.GetAvailableUpgrades(type);
			if (available.IsNotNull() && module.IsNotNull() && available.ContainsKey(module.FirmwarePartNumber))
			{
				// For example, an available "1.4.2" against a module at 1.3.7 is not a downgrade
				// but differs, so firmware gets the out-of-date message with true.
				var avail_revision = GetRevision(available[module.FirmwarePartNumber].Item1);
				var mod_revision = GetRevision(module, type);

				// When downgrades are prohibited, every type gets the not-allowed message with
				// false; when they are allowed, only the three listed types return a result.
				if (IsDowngrade(module, type, available))
				{
					if (!prohibitFirmwareDowngrades)
					{
						if (type == UpgradeTypes.Firmware)
						{
							message = "DownGradingFirmware".Translate();
							result = new Tuple<bool, string>(true, message);
						}
						else if (type == UpgradeTypes.Metadata)
						{
							message = "DownGradingMetaData".Translate();
							result = new Tuple<bool, string>(true, message);
						}
						else if (type == UpgradeTypes.Personality)
						{
							message = "DowngradingPersonality".Translate();
							result = new Tuple<bool, string>(true, message);
						}
					}
					else
					{
						message = "DownGradingFirmwareNotAllowed".Translate();
						result = new Tuple<bool, string>(false, message);
					}
				}
				else if (avail_revision.Major != mod_revision.Major || avail_revision.Minor != mod_revision.Minor || avail_revision.Build != mod_revision.Build)
				{
					if (type == UpgradeTypes.Firmware)
					{
						message = "FirmwareOutOfDate".Translate();
						result = new Tuple<bool, string>(true, message);
					}
					else if (type == UpgradeTypes.Metadata)
					{
						message = "MetaDataOutOfDate".Translate();
						result = new Tuple<bool, string>(true, message);
					}
					else if (type == UpgradeTypes.Personality)
					{
						message = "PersonalityOutOfDate".Translate();
						result = new Tuple<bool, string>(true, message);
					}
					
				}
				else if(type == UpgradeTypes.Firmware)
				{
					// An equal revision yields a result only for firmware; the other types return
					// null.
					message = "FirmwareUpToDate".Translate();
					result = new Tuple<bool, string>(false, message);
				}
			}
			return result;
		}

		/// <summary>
		/// Compares major, then minor, then build; an available 2.1.0 against an installed 2.3.5 is
		/// a downgrade. The caller must ensure the part number is a key.
		/// </summary>
		private bool IsDowngrade(ModuleInformation module, UpgradeTypes type, Dictionary<string, Tuple<string, string>> available)
		{
			var ret = false;
			var availablerevision = GetRevision(available[module.FirmwarePartNumber].Item1);
			var actualrevision = GetRevision(module, type);
			if ((availablerevision.Major == actualrevision.Major && availablerevision.Minor == actualrevision.Minor && availablerevision.Build < actualrevision.Build) ||
				(availablerevision.Major == actualrevision.Major && availablerevision.Minor < actualrevision.Minor) ||
				(availablerevision.Major < actualrevision.Major))
			{
				ret = true;
			}
			return ret;
		}

		/// <summary>
		/// Parses up to three dot-separated numbers and ignores any fourth; "3" gives 3.0.0, and
		/// unparsable parts become 0.
		/// </summary>
		private Version GetRevision(string input)
		{
			int major = 0, minor = 0, build = 0;
			var revisions = input.Split('.');
			if (revisions.Length >= 3)
			{
				int.TryParse(revisions[0], out major);
				int.TryParse(revisions[1], out minor);
				int.TryParse(revisions[2], out build);
			}
			else
			{
				int.TryParse(revisions[0], out major);
				if (revisions.Length > 1)
					int.TryParse(revisions[1], out minor);
			}

			return new Version(major, minor, build,0);
		}

		/// <summary>
		/// Personality has no build number, so its build is always 0; any type without its own case
		/// uses the firmware numbers.
		/// </summary>
		private Version GetRevision(ModuleInformation module, UpgradeTypes type)
		{
			var version = new Version();
			int major = 0, minor = 0, build = 0;
			switch (type)
			{
				case UpgradeTypes.Personality:
					major = module.PersonalityMajorRevision;
					minor = module.PersonalityMinorRevision;
					build = 0;
					break;
				case UpgradeTypes.BootLoader:
					major = module.BootLoaderMajorRevision;
					minor = module.BootLoaderMinorRevision;
					build = module.BootLoaderBuildNumber;
					break;
				case UpgradeTypes.Metadata:
					major = module.MetadataMajorRevision;
					minor = module.MetadataMinorRevision;
					build = module.MetadataBuildNumber;
					break;
				case UpgradeTypes.Firmware:
				default:
					major = module.FirmwareMajorRevision;
					minor = module.FirmwareMinorRevision;
					build = module.FirmwareBuildNumber;
					break;
			}
			return new Version(major, minor, build,0);
		}

		/// <summary>
		/// Equal revisions are never valid. An older image is rejected only when allow_downgrade is
		/// false: "1.2.0" against "1.3.0" gives false, but gives true if downgrades are allowed.
		/// </summary>
		private bool IsValidUpgrade(bool allow_downgrade, string available, string actual_revision)
		{            
			var availablerevision = GetRevision(available);
			var actualrevision = GetRevision(actual_revision);
			if (!allow_downgrade)
			{
				if ((availablerevision.Major == actualrevision.Major && availablerevision.Minor == actualrevision.Minor && availablerevision.Build < actualrevision.Build) ||
					(availablerevision.Major == actualrevision.Major && availablerevision.Minor < actualrevision.Minor) ||
					(availablerevision.Major < actualrevision.Major))
				{
					return false;
				}
			}
			if ((availablerevision.Major == actualrevision.Major && availablerevision.Minor == actualrevision.Minor && availablerevision.Build == actualrevision.Build))
				return false;
			return true;
		}

		/// <summary>
		/// Maps each type to its image resource and commit resource. Only these three types have
		/// entries, and a lookup for any other type throws KeyNotFoundException.
		/// </summary>
		private static Dictionary<CommunicationDevice.UpgradeTypes, Tuple<Resource, Resource>> resourceUpgradesMap = new Dictionary<CommunicationDevice.UpgradeTypes, Tuple<Resource, Resource>>
		{
			{UpgradeTypes.Firmware, new Tuple<Resource, Resource>(Resource.FirmwareImage, Resource.FirmwareCommit)},
			{UpgradeTypes.Personality, new Tuple<Resource, Resource>(Resource.Personality, Resource.Personality)},
			{UpgradeTypes.Metadata, new Tuple<Resource, Resource>(Resource.MetaDatabase, Resource.META_COMMIT)}
		};

		/// <summary>
		/// Stops only the image transfer in progress, if any; the cancel flag passed to Go is what
		/// stops the step loop.
		/// </summary>
		public void Cancel()
		{
			current_message?.Cancel();
		}
	}
}
