using System;
using System.Diagnostics;
using System.Runtime.Serialization;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using ProtoBuf;
using SubSonic.SqlGeneration.Schema;

namespace Normevex.Core.Domain
{
    /// <summary>
    /// Revision number of file that was last compiled to the IMM. Used by the <see cref="DeviceController"/> 
    /// to determine if the file should be recompiled based on when synchronizing settings with a device.
    /// </summary>
    /// <remarks>
    /// This class has the data member attributes even though it is not used in communications because 
    /// it is used as a property of the Module class, and Module class must be in communications to the IMM 
    /// in order for the Diagnostic Monitor to report compilation errors.
    /// </remarks>
    [ProtoContract]
    [DebuggerDisplay("FileRevision: {MajorRevision}.{MinorRevision}")]
    public class FileRevision : Record, IComparable
    {
        /// <summary>
        /// Revisions compare major first, then minor: 2.0 is later than 1.9.
        /// </summary>
        private int majorRevision;
        private int minorRevision;

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<FileRevision>(this);
        }

        /// <summary>
        /// Any change that requires runtime reconfiguration that may require operational restart are considered 
        /// major file revision changes. Examples include input type and processing changes like MFt.
        /// </summary>
        [DataMember]
        [ProtoMember(1)]
        public int MajorRevision
        {
            get { return majorRevision; }
            set { Set(ref majorRevision, value, "MajorRevision"); }
        }

        /// <summary>
        /// Minor file revision changes are does not require reconfiguration of the IMM cards.  Examples 
        /// include changes to bearing statistics, or changes to alarm severity and limit settings.
        /// </summary>
        [DataMember]
        [ProtoMember(2)]
        public int MinorRevision
        {
            get { return minorRevision; }
            set { Set(ref minorRevision, value, "MinorRevision"); }
        }

        /// <summary>
        /// Less than
        /// </summary>
        public static bool operator <(FileRevision a, FileRevision b)
        {
            // Less than for our purposes means the a.major/minor is earlier (indicating an earlier file revision) than b.major/minor

            // If the major revision is less, than the "a" revision object is earlier
            if (a.MajorRevision < b.MajorRevision)
                return true;

            // If the major revision is the same, but the minor revision is less, then object "a" is earlier than "b"
            if (a.MajorRevision == b.MajorRevision && a.MinorRevision < b.MinorRevision)
                return true;

            return false;
        }

        /// <summary>
        /// Great than
        /// </summary>
        public static bool operator >(FileRevision a, FileRevision b)
        {
            // Great than for our purposes means the a.major/minor is later (indicating a later file revision) than b.major/minor

            // If major revision is greater, than the "a" revision object is later
            if (a.MajorRevision > b.MajorRevision)
                return true;

            if (a.MajorRevision == b.MajorRevision && a.MinorRevision > b.MinorRevision)
                return true;

            return false;
        }

        /// <summary>
        /// Protected and not an override of Equals(object), so == and Equals(object) still use the
        /// base behaviour; GetHashCode here is value-based.
        /// </summary>
        protected bool Equals(FileRevision other)
        {
            return majorRevision == other.majorRevision && minorRevision == other.minorRevision;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Multiplying by 397 spreads major across the bits before mixing in minor;
                // unchecked lets overflow wrap instead of throwing.
                return (majorRevision * 397) ^ minorRevision;
            }
        }

        /// <summary>
        /// Equal revisions return 0; a null or non-FileRevision argument also returns 0.
        /// </summary>
        public int CompareTo(object obj)
        {
            var other = obj as FileRevision;

            if (other != null)
            {
                if (MajorRevision == other.MajorRevision && MinorRevision == other.MinorRevision)
                    return 0;
                if (MajorRevision > other.MajorRevision)
                    return 1;
                if (MajorRevision == other.MajorRevision && MinorRevision > other.MinorRevision)
                    return 1;
                else
                    return -1;
            }
            return 0;
        }
    }
}
