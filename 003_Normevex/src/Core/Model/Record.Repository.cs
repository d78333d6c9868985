namespace Normevex.Core.Model
{
    #region Usings

    using Normevex.Core.Interfaces;
    using ProtoBuf;
    using SubSonic.Repository;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.Serialization;

    #endregion Usings

    /// <summary>
    /// The part of Record that reads and writes the database through SubSonic.
    /// </summary>
    public partial class Record
    {
        /// <summary>
        /// The query object that reads and writes this record and its parts.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        public IQueryableRecord Query
        {
            get { return GetQuery(); }
        }

        /// <summary>
        /// Each record type returns a query typed to its own class.
        /// </summary>
        protected virtual IQueryableRecord GetQuery()
        {
            return new RecordQuery<Record>(this);
        }

        /// <summary>
        /// The records stored under this one; a plain record is its own stored copy.
        /// </summary>
        public virtual IList<Record> GetBranch(IRepository repository)
        {
            return new List<Record> { Query.Single(repository) ?? this };
        }

        /// <summary>
        /// Writes the branch of this record, as stored in the repository, as one RecordSet.
        /// </summary>
        public Stream ToStream(IRepository repository)
        {
            return ToStream(GetBranch(repository));
        }
    }
}
