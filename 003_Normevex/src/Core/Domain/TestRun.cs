using System;
using System.Runtime.Serialization;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using ProtoBuf;

namespace Normevex.Core.Domain
{
    /// <summary>
    /// Class to record a data segment that a test run covers
    /// </summary>
    [DataContract]
    [ProtoContract]
    public class TestRun : Record
    {
        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="TestRun"/> class.
        /// </summary>
        public TestRun()
        {
        }
        #endregion

        #region Fields

        /// <summary>
        /// The start time.
        /// </summary>
        private DateTime startTime = DateTime.MinValue;

        /// <summary>
        /// The end time.
        /// </summary>
        private DateTime endTime = DateTime.MinValue;

        /// <summary>
        /// The asset to which this test run was performed
        /// </summary>
        private Guid<IAsset> testRunAssetId = Guid<IAsset>.Empty;

        #endregion

        /// <summary>
        /// Gets or sets the raw asset identifier.
        /// </summary>
        [DataMember]
        [ProtoMember(1)]
        public Guid TestRunAssetIdRaw
        {
            // This is the plain Guid form of TestRunAssetId, used because the serializers store a
            // Guid rather than the typed wrapper.
            get
            {
                return this.TestRunAssetId.RawGuid;
            }

            // A new typed id is built on each set, and that goes through Set in TestRunAssetId.
            set
            {
                this.TestRunAssetId = new Guid<IAsset>(value);
            }
        }

        /// <summary>
        /// Gets the Asset to which this test run applied
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        public Guid<IAsset> TestRunAssetId
        {
            get
            {
                return this.testRunAssetId;
            }

            set
            {
                this.Set(ref this.testRunAssetId, value, "TestRunAssetId");
            }
        }

        #region Properties

        /// <summary>
        /// Gets the start time.
        /// </summary>
        [DataMember]
        [ProtoMember(2)]
        public DateTime StartTime
        {
            get
            {
                return this.startTime;
            }

            // Times are normalised by ReconcileDateTime before they are stored. No change
            // notification is raised, unlike the other setters.
            set
            {
                value = TimeAndModeSetting.ReconcileDateTime(value);

                this.startTime = value;
            }
        }

        /// <summary>
        /// Gets the end time.
        /// </summary>
        [DataMember]
        [ProtoMember(3)]
        public DateTime EndTime
        {
            get
            {
                return this.endTime;
            }

            // StartTime and EndTime are not checked against each other, so an end before the start
            // is accepted. Both default to DateTime.MinValue until set.
            set
            {
                value = TimeAndModeSetting.ReconcileDateTime(value);

                this.endTime = value;
            }
        }
        #endregion

        #region Methods

        /// <summary>
        ///     Gets the query associated with this type.
        /// </summary>
        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<TestRun>(this);
        }
        #endregion
    }
}
