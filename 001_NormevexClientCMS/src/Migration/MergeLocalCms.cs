/*
 * A migration rule that repairs bookmark data in backup records and switches newly added time
 * settings to event-list mode. Apply first fixes the special bookmark location, then strips known
 * attribute suffixes from relationship child sources, and finally edits the TimeAndModeSetting
 * records in addRecords. It returns true in every case. Both backup steps change the record
 * objects reached through backupCache.Values, not the dictionary itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Model;
using Setpoint.Core.Model.MigrationRules;

namespace Normevex.Client.CMS.Migration
{
    public class MergeLocalCms : MergeLocalRule
    {
        public override int ApplyOrder => 1;
        /// <summary>
        /// These are the suffixes that CleanseBookmarksOfChildSources cuts from the end of
        /// ChildSource.
        /// </summary>
        public const string SlowRollAttribute = "@Slowroll Data";
        public const string InterestingnessAttribute = "@Interestingness";
        public override bool Apply(Dictionary<Guid, Record> backupCache, IList<Record> defaultRecords,
            IList<Record> addRecords,
            IList<Record> updatedBackupRecords, IList<Record> deleteRecords)
        {
            MigrateSpecialCaseBookmarksInBackup(backupCache.Values.ToList());
            CleanseBookmarksOfChildSources(backupCache.Values.ToList());
            // GetType() equality matches only exact TimeAndModeSetting instances, not derived
            // types.
            var timeAndModeSettings = addRecords.Where(rec => rec.GetType() == typeof(TimeAndModeSetting)).ToList();
            timeAndModeSettings.Each(set =>
            {
                var setting = set as TimeAndModeSetting;
                if (setting.Mode != TimeSeriesMode.EventList)
                {
                    setting.Mode = TimeSeriesMode.EventList;
                }
            });
            return true;
        }

        private void CleanseBookmarksOfChildSources(IList<Record> backupRecords)
        {
            foreach (Relationship relationship in backupRecords.OfType<Relationship>())
            {
                // Because of the else-if, at most one suffix is stripped per relationship. For
                // example, Pump1@Slowroll Data becomes Pump1, while a source ending in
                // @Interestingness@Slowroll Data keeps its @Interestingness.
                if (relationship.ChildSource.EndsWith(SlowRollAttribute))
                {
                    relationship.ChildSource =
                        relationship.ChildSource.Substring(0,
                            relationship.ChildSource.Length - SlowRollAttribute.Length);
                }
                else if (relationship.ChildSource.EndsWith(InterestingnessAttribute))
                {
                    relationship.ChildSource =
                        relationship.ChildSource.Substring(0,
                            relationship.ChildSource.Length - InterestingnessAttribute.Length);
                }
            }
        }

        private void MigrateSpecialCaseBookmarksInBackup(IList<Record> backupRecords)
        {
            //Handle bookmark locations
            var specialLocation =
                backupRecords.OfType<Location>().FirstOrDefault(loc =>
                    loc.IsBookmarkLocation && loc.BookmarkId == Guid.Empty);
            if (specialLocation != null)
            {
                //Find plot, need to fix bookmark id of special location
                foreach (Plot plot in backupRecords.Where(pl => pl is Plot).Cast<Plot>())
                {
                    if (plot.LocationId == specialLocation.Id)
                    {
                        specialLocation.BookmarkId = specialLocation.Id;
                        break;
                    }
                }
            }
        }
    }
}
