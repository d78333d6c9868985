/*
 * Wraps each stored Location in a record so it can be listed, loaded and sorted. GetQuery gives
 * CustomRecordQuery three functions: a loader that builds one view per Location, a function that
 * returns the Location behind a view, and ConvertFrom for single records. GetItems returns the
 * queried items with this view appended. SortableDisplayName derives a text key for ordering.
 */
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Media;
using SubSonic.SqlGeneration.Schema;


namespace Normevex.Core.Domain.CMS
{
    /// <summary>
    /// Display wrapper around a Location. Only Location is serialized; the brush, visibility and
    /// bookmark fields are UI state, held as object (a Brush or a Visibility) so the record, which
    /// the repository service creates, also loads where WPF is absent.
    /// </summary>
    [ProtoContract]
    public class LocationRecordView : Record
    {
        public LocationRecordView() { }

        /// <summary>
        /// Id is read from location, so a null location throws. The display fields get their
        /// defaults only here; views built by All or ConvertFrom leave them null and bookmarkItem3
        /// at zero.
        /// </summary>
        public LocationRecordView(Location location, object mtd)
        {
            Id = location.Id;
            Location = location;
            MTD = mtd;
            bookmarkItem3 = 2;
            bookmarkItem4 = Brushes.LightGray;
            bookmarkItem5 = Brushes.Red;
            bookmarkItem6 = Brushes.White;
            bookmarkItem7 = Visibility.Collapsed;

        }
        Location location;

        [DataMember, ProtoMember(1)]
        public Location Location { get => location; set => Set(ref location, value); }

        [IgnoreDataMember]
        public int bookmarkItem3 { get; set; }

        [IgnoreDataMember]
        public object MTD { get; set; }

        [IgnoreDataMember]
        public object bookmarkItem4 { get; set; }

        [IgnoreDataMember]
        public object bookmarkItem5 { get; set; }

        [IgnoreDataMember]
        public object bookmarkItem6 { get; set; }

        [IgnoreDataMember]
        public object bookmarkItem7 { get; set; }

        /// <summary>
        /// This view is placed after the items from Query, so it comes last in the returned list.
        /// </summary>
        public override IList<Record> GetItems()
        {
            return Query.Items.ToList().Append(this);
        }

        protected override IQueryableRecord GetQuery()
        {
            return new CustomRecordQuery<LocationRecordView>(this, typeof(Location), All,
                view =>
                {
                    return new List<Record>() { view.Location };
                },
                ConvertFrom);
        }

        /// <summary>
        /// ToList materializes the full result before the views are built; each view shares the Id
        /// of its Location.
        /// </summary>
        IEnumerable<LocationRecordView> All(SubSonic.Repository.IRepository repo)
        {
            return repo.All<Location>()
            .ToList()
            .ConvertAll(a => new LocationRecordView
            {
                Id = a.Id,
                Location = a
            });
        }

        /// <summary>
        /// Copies Id and Location. A record that is not a Location makes `a` null and
        /// Id access throws.
        /// </summary>
        static LocationRecordView ConvertFrom(SubSonic.Repository.IRepository repo, Record rec)
        {
            Location a = rec as Location;
            return new LocationRecordView
            {
                Id = a.Id,
                Location = a
            };
        }

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public string SortableDisplayName
        {
            get
            {
                var result = "";
                // Location must be set, because a view with a null Location throws here. UserName
                // wins whenever the IsNotNullOrEmpty check passes; otherwise NameAndPath is used.
                if (this.Location.UserName.IsNotNullOrEmpty())
                {
                    result = this.Location.UserName;
                }
                else
                {
                    result = this.Location.NameAndPath;
                }

                // Backslashes are removed one at a time, but forward slashes only in pairs. For
                // example, "Site\Unit//Pump" becomes "SiteUnitPump", "a/b" stays "a/b", and
                // "a///b" becomes "a/b".
                result = result.Replace("\\", "");
                result = result.Replace("//", "");
                return result;
            }

        }
    }
}
