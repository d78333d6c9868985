/*
 * Links a help keyword to a help topic by the topic's Id. Only Keyword and TopicId are serialized.
 * The bookmark list and topic name are worked out on demand from the help store and are excluded
 * from both serializers.
 */
namespace Normevex.Core.Domain
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;

    using Normevex.Core.Client.Helpers;
    using Normevex.Core.Collection;
    using Normevex.Core.Extensions;
    using Normevex.Core.Interfaces;
    using Normevex.Core.Model;

    using SubSonic.DataProviders;
    using SubSonic.SqlGeneration.Schema;

    [DataContract]
    [ProtoBuf.ProtoContract]
    public class HelpKeyword : Record
    {
        private string keyword = "";
        private Guid topicId = Guid.Empty;

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<HelpKeyword>(this);
        }

        [ProtoBuf.ProtoMember(1)]
        [DataMember]
        public string Keyword
        {
            get
            {
                return this.keyword;
            }
            set
            {
                this.Set(ref this.keyword, value);
            }
        }

        [ProtoBuf.ProtoMember(2)]
        [DataMember]
        public Guid TopicId
        {
            get
            {
                return this.topicId;
            }
            set
            {
                this.Set(ref this.topicId, value);
            }
        }

        [IgnoreDataMember]
        [ProtoBuf.ProtoIgnore]
        public IEnumerable<HelpBookmark> AvailableBookmarks
        {
            get
            {
                // The getter passes a lookup of every HelpBookmark in the help store to the base
                // Resolve; the setter hands a given list to Cache.
                return this.Resolve(() => All.AllStores[Stores.Help]
                                               .All(new HelpBookmark()));
            }
            set { this.Cache(value); }
        }

        [IgnoreDataMember]
        [ProtoBuf.ProtoIgnore]
        public string TopicName
        {
            get
            {
                // The name comes from the first bookmark whose Id equals TopicId; with no
                // bookmarks or no match, an empty string is returned.
                var result = "";
                if (this.AvailableBookmarks != null)
                {
                    var topic = this.AvailableBookmarks.FirstOrDefault(bm => bm.Id == this.TopicId);
                    if (topic.IsNotNull())
                    {
                        result = topic.Name;
                    }
                }
                return result;
            }
            // The setter discards its value, so assigning TopicName has no effect.
            set { }
        }
    }
}
