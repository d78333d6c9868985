namespace Normevex.Core.Client
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Core.Client.Helpers;
    using Core.CommunicationDevice;
    using static Core.CommunicationDevice.DeviceSelector;
    using Core.Domain;
    using Core.Domain.DataRecords;
    using Core.Extensions;
    using Core.Interfaces;
    using Core.Model;
    using System.Threading.Tasks;
   
    /// <summary>
    /// SetTimeCommand Class: implements a command that performs SetTime.
    /// </summary>
    public class SetTimeCommand : DelegateCommand<IList<int>>
    {
        private const int MinimumMajorVersionForTimeZoneId = 3;
        private const int MinimumMinorVersionForTimeZoneId = 0;
        
        public SetTimeCommand(Func<IList<int>, bool> canExecute, Action<IList<int>> execute)
        :base(canExecute, execute)
        {
        }

        /// <summary>
        /// This method sets data to module info slot number prior to the call to SetStream.
        /// </summary>
        /// <param name="targetedSlots"> list of module information</param>
        private static void SetTimeEx(IList<ModuleInformation> targetedSlots, int primarySamModuleInfoIndex, DateTime version2Time, DateTime version3Time)
        {
            var time = version2Time;
            int totalSlots = targetedSlots.IsNotNull() ? targetedSlots.Count : 0;

            // An index beyond the list, including any index on an empty or null list, leaves the
            // local time in place.
            if (primarySamModuleInfoIndex < totalSlots)
            {
                // && binds tighter than ||, so this reads (major == 3 and minor >= 0) or major >
                // 3, meaning firmware 3.0 or newer. For example, 2.9 keeps local time, while 3.0
                // and 4.1 get universal time.
                if (targetedSlots[primarySamModuleInfoIndex].FirmwareMajorRevision == MinimumMajorVersionForTimeZoneId
                  && targetedSlots[primarySamModuleInfoIndex].FirmwareMinorRevision >= MinimumMinorVersionForTimeZoneId
                    || targetedSlots[primarySamModuleInfoIndex].FirmwareMajorRevision > MinimumMajorVersionForTimeZoneId)
                {
                    time = version3Time;
                }
            }
            
            if (targetedSlots.IsNotNull())
            {
                // An empty list sends nothing at all, because only the null case below falls back
                // to a single write.
                foreach (var si in targetedSlots)
                {
                    // Each slot gets its own stream and a record with a fresh Id. All slots
                    // receive the same time, chosen by the primary's firmware.
                    var ms = new List<Record>() { new Data { Id = Guid.NewGuid(), TimeStamp = time, Status = 1 } }.ToStream();
                    // Slot numbers are passed only when several SAM slots exist. A lone slot is
                    // written the same way as the null-list case, without a slot.
                    if(totalSlots > 1)
                    {
                        Selector.ActiveDevice.SetStream(Resource.Time, ms, si.Number);
                    }
                    else
                    {
                        Selector.ActiveDevice.SetStream(Resource.Time, ms);
                    }
                }
            }
            else
            {
                // With no slot list, a single write goes out with no slot addressed.
                var ms = new List<Record>() { new Data { Id = Guid.NewGuid(), TimeStamp = time, Status = 1 } }.ToStream();
                Selector.ActiveDevice.SetStream(Resource.Time, ms);
            }
        }
        
        /// <summary>
        /// Sets instrument time. It sets the version 2 time and version 3 time.
        /// Version 2 time gets set to local time always.
        /// Version 3 time gets set to UTC time only if SAM modules are in the instrument
        /// and their firmware revision >= 3.0; Otherwise it gets set to the local time. 
        /// </summary>
        /// <param name="local">Time to set</param>
        /// <param name="localConfigTimeStamp">Time stamp shown on the UI notification</param>
        /// <param name="timeZoneId">Time zone id</param>
        public static void SetTime(DateTime local, DateTime localConfigTimeStamp, string timeZoneId)
        {
            ExecuteSetTimeCommand(local, true, localConfigTimeStamp, timeZoneId); 
        }

        /// <summary>
        /// Calls the primary SetTime method passing false for UI notification, the minimum date
        /// for the time stamp and an empty string for the time zone id.
        /// </summary>
        /// <param name="local">Local time (DateTime) with precision of seconds.</param>
        public static void SetTime(DateTime local)
        {
            // No notification is shown on this path, so the minimum date and the empty zone id are
            // never displayed.
            ExecuteSetTimeCommand(local, false, DateTime.MinValue, string.Empty); 
        }

        /// <summary>
        /// Execute set time command.
        /// </summary>
        /// <param name="local">Local time to set. This must be "as local" to the machine the command is run on.</param>
        /// <param name ="showUINotification">If true, show UI notification after executing the command.</param>
        /// <param name ="localConfig">1. Transient time stamp (DateTime) when previous set time/set time with timezone id was performed. 
        /// 2. Value is in local time.
        /// 3. Used to display a pass UI notification.</param>
        /// <param name ="timeZoneId">1. Transient time zone id from system time zone list.
        /// 2. Value is set from one of the following four places: 
        ///     TimeSetting.cs (Configuration Tab), or
        ///     TimeDialog.cs   (Instrument Time and Configuration Tab) or
        ///     TimeDialog.cs (Instrument Time and Off Instrument Configuration) or
        ///     SetTimeCommand.cs (Status Bar).
        /// 3. Displayed on pass UI notification.</param>
        private static void ExecuteSetTimeCommand(DateTime local, bool showUINotification, DateTime localConfig, string timeZoneId)
        {
            // If the primary SAM cannot be resolved, index 0 is used, so the first SAM in the list
            // decides which time is sent.
            var primarySamModuleInfoIndex = 0;
            // The order of this list fixes both the index of the primary and the order in which
            // slots are written.
            var samSlotInfos = All.AllStores[Stores.InMemory].All(new ModuleInformation()).Where(mi => mi.TypeId == ConfigurationRetrieve.SAM_TYPE_ID).ToList();
            var primarySAM = All.AllStores[Stores.Online].All(new SystemRecord()).FirstOrDefault(sr => sr.IsPrimary);
            if (primarySAM.IsNotNull())
            {
                var primarySamModule = All.AllStores[Stores.Online].All(new Module()).FirstOrDefault(m => m.Id == primarySAM.ModuleId);
                if (primarySamModule.IsNotNull())
                {
                    var primarySamSlotInfo = samSlotInfos.FirstOrDefault(si => si.Number == primarySamModule.SlotNumber);
                    if (primarySamSlotInfo.IsNotNull())
                    {
                        // This is a position in samSlotInfos, not a slot number. It stays valid
                        // only while that list is not reordered before SetTimeEx.
                        primarySamModuleInfoIndex = samSlotInfos.IndexOf(primarySamSlotInfo);
                    }
                }
            }

            Log.AtDebug("Found Modules: " + samSlotInfos.Count);
            foreach (var slot in samSlotInfos)
            {
                Log.AtDebug("Slot: " + slot.Number);
            }

            // The writes and the notices run on a background task and are not awaited. Callers
            // return before the device is set.
            Task.Factory.StartNew(() =>
                {
                    // Every exception is caught inside the task, so no fault escapes the task
                    // unhandled.
                    try
                    {
                        // ToUniversalTime treats a DateTime of unspecified kind as local and
                        // leaves one of UTC kind unchanged, so callers should pass local or
                        // unspecified times.
                        SetTimeEx(samSlotInfos, primarySamModuleInfoIndex, local, local.ToUniversalTime());

                        if (showUINotification)
                        {
                            // Display UI notification only when calling from Config TimeSetting.
                            string infoMssgStr = "SetTimePassed".Translate() + " " + localConfig.ToShortDateString() + " " + localConfig.ToLongTimeString() + " " + timeZoneId;
                            // The first placeholder receives the machine's own zone id and the
                            // second receives the requested one.
                            var tooltipMssgStr = string.Format("SetTimeSucceededToolTip".Translate(), TimeZoneInfo.Local.Id, timeZoneId);
                            UI.Notifier.Notify = new Advisory(Guid.Empty, "", infoMssgStr, "", null) { TooltipImageSource = "Images/59-info.png", TooltipMessage = tooltipMssgStr };
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure notice is shown whether or not showUINotification was set.
                        string infoMssgStr = "SetTimeFailed";
                        UI.Notifier.Notify = new Advisory(Guid.Empty, "", infoMssgStr.Translate(), "", null) { TooltipImageSource = "Images/59-info.png", TooltipMessage = "SetTimeFailedTooltip".Translate() };
                        e.Log(e.Message);
                    }
                });
        }
    }
}
