using System;
using System.Runtime.Serialization;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using ProtoBuf;

namespace Normevex.Core.Domain
{
    /// <summary>
    /// A group of measurement types, named by MeasurementType.MeasurementGroupId.
    /// </summary>
    [DataContract]
    [ProtoContract]
    public class MeasurementGroup : Record, INamed
    {
        #region Measurement group ids

        /// <summary>
        /// Fixed group ids that code compares with MeasurementType.MeasurementGroupId.
        /// </summary>
        public static readonly Guid PrimaryGroupId = new Guid("0efd21d1-1e56-42c7-803d-4a005a6a4eb8");
        public static readonly Guid SpeedGroupId = new Guid("a8ab0394-9579-4077-bae3-1a4576c17690");
        public static readonly Guid ReverseSpeedGroupId = new Guid("592c3bf9-f9fe-4e4f-908b-e0422aea3f1b");
        public static readonly Guid BandpassGroupId = new Guid("568666ef-0783-40ce-aa68-803d5678bb2d");
        public static readonly Guid EnvelopedGroupId = new Guid("11483f5c-4370-430a-b6cb-b29c81cbc2e7");
        public static readonly Guid CylinderPressureGroupId = new Guid("b5378157-9bc9-469b-833d-e2dbd02452e4");
        public static readonly Guid RodPositionGroupId = new Guid("a4ad1496-fd44-4468-9f21-61f66d4f6610");
        public static readonly Guid Not1xGroupId = new Guid("23c61f3c-0412-433c-8bae-7deec7ceccad");

        #endregion

        private string name = string.Empty;

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<MeasurementGroup>(this);
        }

        [DataMember]
        [ProtoMember(1)]
        public string Name
        {
            get { return name; }
            set { Set(ref name, value, "Name"); }
        }
    }
}
