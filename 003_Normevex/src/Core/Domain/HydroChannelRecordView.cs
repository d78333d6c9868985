/*
 * Presents each hydro channel as one record that also carries its parent asset channel and its
 * transducer. All builds a view for every stored HydroChannel, and ConvertFrom builds one from a
 * single HydroChannel, each resolving the parent by ParentId and the transducer by TransducerId.
 * GetQuery passes both, plus a function listing a view's three parts, to a CustomRecordQuery keyed
 * on the HydroChannel type.
 */
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using ProtoBuf;
using SubSonic.SqlGeneration.Schema;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Normevex.Core.Domain
{
    /// <summary>
    /// Channel view that collapses a hydro channel, its asset channel and its transducer on to one row.
    /// </summary>
    [Composite]
    [ProtoContract]
    public class HydroChannelRecordView : Record, IViewSelectable
    {
        private HydroChannel channel;

        /// <summary>
        /// The ProtoMember numbers 1 to 3 are protobuf wire tags, so changing them stops data
        /// written with the old numbers from reading back.
        /// </summary>
        [DataMember]
        [ProtoMember(1)]
        public HydroChannel Channel
        {
            get { return channel; }
            set { Set(ref channel, value, "Channel"); }
        }

        private Channel hydroAssetChannel;

        [DataMember]
        [ProtoMember(2)]
        public Channel HydroAssetChannel
        {
            get { return hydroAssetChannel; }
            set { Set(ref hydroAssetChannel, value, "HydroAssetChannel"); }
        }

        private Transducer transducer;

        [DataMember]
        [ProtoMember(3)]
        public Transducer Transducer
        {
            get { return transducer; }
            set { Set(ref transducer, value, "Transducer"); }
        }

        /// <summary>
        /// Left out of the data contract, protobuf and the SubSonic schema, so it lives only in
        /// memory.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public string ViewName { get; set; }

        /// <summary>
        /// The criteria argument is ignored: the base text is built from an empty string, then the
        /// asset channel name and a space are added, so a parent named Inlet makes the result end
        /// in " Inlet ". The null check lets a view with no parent still build its text.
        /// </summary>
        public override string ToSearchString(string criteria)
        {
            string additionalInfo = string.Empty;
            if (HydroAssetChannel.IsNotNull())
                additionalInfo += HydroAssetChannel.Name + " ";

            return base.ToSearchString("") + " " + additionalInfo;
        }

        public override IList<Record> GetItems()
        {
            List<Record> items = new List<Record> { this };
            if (Channel.IsNotNull())
                items.Append(Channel);
            if (HydroAssetChannel.IsNotNull())
                items.Append(HydroAssetChannel);
            if (Transducer.IsNotNull())
                items.Append(Transducer);
            return items;
        }

        protected override IQueryableRecord GetQuery()
        {
            return new CustomRecordQuery<HydroChannelRecordView>(this, typeof(HydroChannel), All,
                (view) => new List<Record>()
                {
                    view.Channel,
                    view.HydroAssetChannel,
                    view.Transducer
                }, ConvertFrom);
        }

        private IEnumerable<HydroChannelRecordView> All(SubSonic.Repository.IRepository repo)
        {
            // ToList is needed because ConvertAll is a List method; each hydro channel then costs
            // two more repository scans, and FirstOrDefault leaves the parent or transducer null
            // when no Id matches.
            IEnumerable<HydroChannelRecordView> records = repo.All<HydroChannel>().ToList().ConvertAll(hydroChan =>
            {
                HydroChannelRecordView rec = new HydroChannelRecordView();
                // The view takes the hydro channel's Id, so it shares that record's identity.
                rec.Id = hydroChan.Id;
                rec.Channel = hydroChan;
                rec.HydroAssetChannel = repo.All<Channel>().FirstOrDefault(channel => hydroChan.ParentId == channel.Id);
                rec.Transducer = repo.All<Transducer>().FirstOrDefault(xdcr => hydroChan.TransducerId == xdcr.Id);

                return rec;
            });

            return records;
        }

        private static HydroChannelRecordView ConvertFrom(SubSonic.Repository.IRepository repo, Record rec)
        {
            // rec must be a HydroChannel: the as cast gives null otherwise, and reading Id then
            // throws.
            HydroChannel hydroChannelRec = rec as HydroChannel;
            HydroChannelRecordView recView = new HydroChannelRecordView();
            recView.Id = hydroChannelRec.Id;
            recView.Channel = hydroChannelRec;
            recView.HydroAssetChannel = repo.All<Channel>().FirstOrDefault(channel => hydroChannelRec.ParentId == channel.Id);
            recView.Transducer = repo.All<Transducer>().FirstOrDefault(xdcr => hydroChannelRec.TransducerId == xdcr.Id);
            return recView;
        }
    }
}
