/*
 * Records the export interval, the creation time and the version text as a Record serialized by
 * DataContract and protobuf. GetQuery returns a RecordQuery typed to ExportMetadata.
 */
namespace Normevex.Core.Domain.CMS
{
    using Normevex.Core.Interfaces;
    using System;
    using System.Runtime.Serialization;
    using Normevex.Core.Model;
    using ProtoBuf;

    /// <summary>
    /// Metadata that describes the export configuration and system at the time of export
    /// </summary>
    [Serializable]
    [DataContract]
    [ProtoContract]
    public class ExportMetadata : Record
    {
        private int fileIntervalTime = 0;
        /// <summary>
        /// DateTime.Now is read in local time when the instance is constructed. An instance built
        /// in code without assigning FileCreationTime therefore reports the moment it was created.
        /// </summary>
        private DateTime fileCreationTime = DateTime.Now;
        private string cmsVersion = string.Empty;

        [DataMember]
        [ProtoMember(1)]
        public int FileIntervalTime
        {
            get { return this.fileIntervalTime; }
            set { this.Set(ref this.fileIntervalTime, value); }
        }

        [DataMember]
        [ProtoMember(2)]
        public DateTime FileCreationTime
        {
            get { return this.fileCreationTime; }
            set { this.Set(ref this.fileCreationTime, value); }
        }

        [DataMember]
        [ProtoMember(3)]
        public string CMSVersion
        {
            get { return this.cmsVersion; }
            set { this.Set(ref this.cmsVersion, value); }
        }

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<ExportMetadata>(this);
        }
    }
}
