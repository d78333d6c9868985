/*
 * Presents each rack collection configuration joined with its job configuration as one record, and
 * carries a live collection status summed up from per-component statuses. Loading goes through
 * GetQuery: All performs the join, ConvertFrom builds one view from a single configuration record,
 * and the lambda lists the two underlying records. Update folds component states into one
 * CollectionStatus and error text, then applies them with the status list inside a delegate handed
 * to UI.Update. Status members are excluded from serialization and persistence.
 */
#pragma warning disable CS0108, CS1591
namespace Normevex.Core.Domain.Service {
    using Normevex.Core.Model;
    using Normevex.Core.Model.Meta;
    using Normevex.Core.Interfaces;
    using Normevex.Core.Client;
    using Normevex.Core.Extensions;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using SubSonic.Schema;
    using SubSonic.DataProviders;
    using SubSonic.Query;
    using SubSonic.SqlGeneration.Schema;
    using System.ComponentModel.DataAnnotations;
    using System.Runtime.Serialization;
    using ProtoBuf;

    [Composite, ProtoContract]
    public class RackCollectionConfigurationView : Record {
        #region Query
        protected override IQueryableRecord GetQuery() {
            return new CustomRecordQuery<RackCollectionConfigurationView>(this, typeof(RackCollectionConfiguration), All, view => new List<Record> { RackJobConfiguration, RackConfiguration }, ConvertFrom);
        }
        /// <summary>
        /// This is an inner join on RackConfigurationId, so a configuration with no job gives no
        /// view, and one with two jobs gives two views sharing the same Id. The first ToList runs
        /// the join before the views are built in memory.
        /// </summary>
        IEnumerable<RackCollectionConfigurationView> All(SubSonic.Repository.IRepository repo) {
            return (from config in repo.All<RackCollectionConfiguration>()
                    join job in repo.All<RackJobConfiguration>() on config.Id equals job.RackConfigurationId
                    select new { Config = config, Job = job}).ToList().Select(v => new RackCollectionConfigurationView { Id = v.Config.Id, RackConfiguration = v.Config, RackJobConfiguration = v.Job }).ToList();
        }

        public override IList<Record> GetItems() {
            return GetQuery().Items.ToList().Append(this);
        }

        /// <summary>
        /// Requires rec to be a RackCollectionConfiguration. Any other record makes config null,
        /// and config.Id then throws NullReferenceException.
        /// </summary>
        static RackCollectionConfigurationView ConvertFrom(SubSonic.Repository.IRepository repo, Record rec) {
            var config = rec as RackCollectionConfiguration;
            var job = repo.Single<RackJobConfiguration>(r => r.RackConfigurationId == config.Id);
            return new RackCollectionConfigurationView { Id = config.Id, RackConfiguration = config, RackJobConfiguration = job };
        }
        #endregion

        string errorStatus = string.Empty;
        /// <summary>
        /// Stays Updating until the first call to Update.
        /// </summary>
        CollectionStatus status = CollectionStatus.Updating;
        RackCollectionConfiguration rackConfig;
        RackJobConfiguration rackJob;
        RackCollectionConfigurationStatus recordStatus;

        public RackCollectionConfigurationView() {
            Statuses = new Client.ManualObservableCollection<RackComponentStatus>();
        }

        [ProtoMember(1)]
        public RackCollectionConfiguration RackConfiguration {
            get { return rackConfig; }
            set { Set(ref rackConfig, value); }
        }
        [ProtoMember(2)]
        public RackJobConfiguration RackJobConfiguration {
            get { return rackJob; }
            set { Set(ref rackJob, value); }
        }

        [IgnoreDataMember]
        [ProtoIgnore]
        public RackCollectionConfigurationStatus RecordStatus {
            get { return recordStatus; }
            set {
                Set(ref recordStatus, value);
                // Also raises a change for RecordStatusString, so bindings on that name refresh
                // when RecordStatus changes.
                Notify("RecordStatusString");
            }
        }

        public RackComponentStatus this[string key] {
            get {
                // Returns the first status whose Name equals key exactly, or the default when none
                // matches or the list is empty.
                return Statuses.FirstOrDefault(s => s.Name == key);
            }
        }

        /// <summary>
        /// Priority runs InError over Stopped over partial over Collecting, and Configured and
        /// Complete set no flag. For example, Configured plus Partial gives Updating, Stopped plus
        /// InError gives InError, and an empty list gives Collecting.
        /// </summary>
        public void Update(IList<RackComponentStatus> statuses) {
            bool stopped = false;
            bool partial = false;
            bool noError = true;
            StringBuilder componentStatuses = new StringBuilder();
            CollectionStatus overallStatus = CollectionStatus.Stopped;

            foreach (var item in statuses) {
                if (item.State == RackConfigurationState.Stopped) {
                    stopped = true;
                }else if (item.State == RackConfigurationState.InError) {
                    noError = false;
                    componentStatuses.AppendLine(item.ErrorString);
                }
                else if (item.State == RackConfigurationState.Complete) {
                    // Complete adds an empty line, while Partial appends its text with no line
                    // break, so a Partial entry's text runs into the next entry's text.
                    componentStatuses.AppendLine("");
                }
                else if (item.State == RackConfigurationState.Partial) {
                    componentStatuses.Append(item.ErrorString);
                    partial = true;
                }
                else if (item.State != RackConfigurationState.Configured) {
                    partial = true;
                }
            }

            if (!noError) {
                overallStatus = CollectionStatus.InError;
            }
            else if (stopped) {
                overallStatus = CollectionStatus.Stopped;
            }
            else if (partial) {
                overallStatus = CollectionStatus.Updating;
            }
            else {
                overallStatus = CollectionStatus.Collecting;
            }

            // All four changes happen in one delegate. Item[] is raised after ReplaceRange so that
            // indexer bindings read the new list.
            UI.Update(() => {
                Status = overallStatus;
                ErrorStatus = componentStatuses.ToString();
                Statuses.ReplaceRange(statuses);
                Notify("Item[]");
            });
        }

        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public string ErrorStatus {
            get { return errorStatus; }
            // Unlike the serialized properties, this setter assigns the field directly and raises
            // the change notice on every assignment.
            set {
                errorStatus = value;
                Notify("ErrorStatus");
            }
        }

        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public CollectionStatus Status {
            get { return status; }
            set {
                status = value;
                Notify("Status");
            }
        }

        [IgnoreDataMember]
        [ProtoIgnore]
        public Client.ManualObservableCollection<RackComponentStatus> Statuses { get; set; }

    }
}
