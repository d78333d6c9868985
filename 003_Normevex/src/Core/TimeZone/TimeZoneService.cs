/*
 * Keeps a time zone id taken from the config store's system record and converts UTC times into
 * that zone. Start subscribes to the config store's events, and the id stays null until a new
 * database, or added or updated records, bring a system record. GetTimeZoneId takes the record's
 * id only when the firmware of the SAM module in the primary module's slot, read from the
 * in-memory store, is 3.0 or later. Otherwise the previous id stands.
 */
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Normevex.Core.TimeZone
{
    public class TimeZoneService : ITimeZoneService, IClientService
    {
        #region private member

        /// <summary>
        /// Together these two constants make firmware 3.0 the lowest version whose system record
        /// supplies the time zone id.
        /// </summary>
        private const int MinimumMajorVersionForTimeZoneId = 3;
        private const int MinimumMinorVersionForTimeZoneId = 0;
        private IStore onlineStore;
        private IStore inMemoryStore;
        private string timeZoneId;

        #endregion

        #region constructor

        public TimeZoneService(IStore configStore, IStore moduleInfoStore)
        {
            onlineStore = configStore;
            inMemoryStore = moduleInfoStore;
        }

        #endregion

        #region public method

        public void Start()
        {
            // With no config store, no handler is attached, TimeZoneId stays null and conversions
            // return their input unchanged.
            if (onlineStore.IsNotNull())
            {
                onlineStore.NewDatabase += ConfigStore_NewDatabase;
                onlineStore.Added += ConfigStore_Added;
                onlineStore.Deleted += ConfigStore_Deleted;
                onlineStore.Updated += ConfigStore_Updated;
            }
        }

        #endregion

        #region private methods

        private void ConfigStore_NewDatabase()
        {
            ActionExceptionHandler.HandleException(() =>
            {
                // Only the first system record in the store is used.
                var systemRecord = onlineStore.All<SystemRecord>(new SystemRecord()).FirstOrDefault();
                if (systemRecord.IsNotNull())
                {
                    timeZoneId = GetTimeZoneId(systemRecord);
                }
            }, "TimeZoneService");
        }

        private void ConfigStore_Added(IEnumerable<Record> addedRecords)
        {
            ActionExceptionHandler.HandleException(() =>
            {
                // If a batch holds several system records, only the first one sets the id.
                var systemRecord = addedRecords.FirstOrDefault(r => r is SystemRecord);
                if (systemRecord.IsNotNull())
                {
                    timeZoneId = GetTimeZoneId(systemRecord as SystemRecord);
                }
            }, "TimeZoneService");
        }

        private void ConfigStore_Deleted(IEnumerable<Record> deletedRecords)
        {
           
        }

        private void ConfigStore_Updated(IEnumerable<Record> updatedRecords)
        {
            ActionExceptionHandler.HandleException(() =>
            {
                var systemRecord = updatedRecords.FirstOrDefault(r => r is SystemRecord);
                if (systemRecord.IsNotNull())
                {
                    timeZoneId = GetTimeZoneId(systemRecord as SystemRecord);
                }
            }, "TimeZoneService");
        }

        private string GetTimeZoneId(SystemRecord sysRecord)
        {
            // Because this starts from the current id, a record that fails the firmware test
            // leaves the id unchanged.
            var defaultTimezone = timeZoneId;
            // These fallbacks (2.5) are below the threshold, so with no matching module or module
            // information the record's id is not taken.
            int firmwareRevisionSectionNumber = 2, firmwareRevisionRtcNumber = 5;
            
            if (sysRecord.IsNotNull())
            {
                var myModule = onlineStore.All<Module>(new Module())
                    .FirstOrDefault(m => m.Id == sysRecord.ModuleId && sysRecord.IsPrimary);

                if (myModule.IsNotNull())
                {
                    var mi = inMemoryStore.All<ModuleInformation>(new ModuleInformation()).FirstOrDefault(e => e.TypeId == ConfigurationRetrieve.SAM_TYPE_ID && e.Number == myModule.SlotNumber);
                    if (mi.IsNotNull())
                    {
                        firmwareRevisionSectionNumber = mi.FirmwareMajorRevision;
                        firmwareRevisionRtcNumber = mi.FirmwareMinorRevision;
                    }
                }
                // For example, 3.0 and 4.1 pass and 2.9 fails; with a zero minimum, any
                // non-negative minor version passes at major version 3.
                if ((firmwareRevisionSectionNumber == MinimumMajorVersionForTimeZoneId && firmwareRevisionRtcNumber >= MinimumMinorVersionForTimeZoneId) || firmwareRevisionSectionNumber > MinimumMajorVersionForTimeZoneId)
                {
                    defaultTimezone = sysRecord.TimeZoneId;
                    if(string.IsNullOrEmpty(sysRecord.TimeZoneId))
                    {
                        // An empty id in a qualifying record falls back to the local machine's
                        // time zone.
                        defaultTimezone = TimeZoneInfo.Local.Id;
                    }
                }
            }
            
            return defaultTimezone;
        }

        #endregion

        #region Service members

        public string TimeZoneId
        {
            get { return timeZoneId; }
        }

        public void Register()
        {
            throw new NotSupportedException();
        }

        public void HeartBeat()
        {
            throw new NotSupportedException();
        }


        public DateTime ConvertUTCToConfigTimeZone(DateTime utc)
        {
            DateTime datetimeinlocaltime = utc;
            if (false == String.IsNullOrEmpty(TimeZoneId))
            {
                // An id unknown to the system makes FindSystemTimeZoneById throw
                // TimeZoneNotFoundException.
                TimeZoneInfo tst = TimeZoneInfo.FindSystemTimeZoneById(TimeZoneId);
                // ConvertTimeFromUtc throws ArgumentException if utc has DateTimeKind.Local.
                datetimeinlocaltime = TimeZoneInfo.ConvertTimeFromUtc(utc, tst);
            }
            return datetimeinlocaltime;
        }
        #endregion
    }
}
