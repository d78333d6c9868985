/*
 * Shows each channel that was created from a template, together with that template's group
 * description. All keeps only channels with a non-empty TemplateId and sends each through
 * ConvertFrom. ConvertFrom loads the template and gives the record the template's Id, not the
 * channel's. DisplayGroupName shows the translated description unless translation returns the
 * marker text.
 */
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using ProtoBuf;
using SubSonic.Extensions;
using SubSonic.Repository;
using SubSonic.SqlGeneration.Schema;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Normevex.Core.Domain
{
    [Composite]
    [ProtoContract]
    public partial class ChannelTemplateRecord : Record, INamed
    {
        Channel channel;
        [DataMember, ProtoMember(1)]
        public Channel Channel { get { return channel; } set { Set(ref channel, value); }}
        [DataMember]
        [ProtoIgnore]
        public string Name { get; set; }
        [DataMember, ProtoMember(2)]
        public string GroupDescription { get; set; }

        public override IList<Record> GetItems()
        {
            // The query's items come first, and this record is appended after them.
            return Query.Items.ToList().Append(this);
        }

        protected override IQueryableRecord GetQuery()
        {
            return new CustomRecordQuery<ChannelTemplateRecord>(this, typeof(Channel), All,
                view => new List<Record>() { view.Channel }, ConvertFrom);
        }
        private static IEnumerable<ChannelTemplateRecord> All(IRepository repo)
        {
            // Only channels made from a template have one to show.
            return repo.All<Channel>().Where(c => c.TemplateId != System.Guid.Empty).ToList().ConvertAll(c => ConvertFrom(repo, c));
        }

        private static ChannelTemplateRecord ConvertFrom(IRepository repo, Record rec)
        {
            Channel channel = rec as Channel;
            Template templete = repo.Single<Template>(channel.TemplateId);
            // Id is the channel's TemplateId, so two channels built from the same template produce
            // records that share one Id.
            return new ChannelTemplateRecord() { Channel = channel, Id = (rec as Channel).TemplateId,  GroupDescription = templete.GroupDescription };
        }

        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public string DisplayGroupName
        {
            get
            {
                string translatedDesc = GroupDescription.TranslateGeneratedString(true);
                // When translation returns exactly this marker text, the untranslated
                // GroupDescription is shown instead.
                if (translatedDesc != "! No Entry, go back to start!") return translatedDesc;
                return GroupDescription;
            }
        }
    }
}
