/*
 * Holds a serializable record for a PI adapter service: its name, the account it runs under and
 * whether it is running. Each property write goes through the inherited Set with its property's
 * name, and GetQuery wraps this instance in a RecordQuery typed to this class.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using ProtoBuf;

namespace Normevex.Core.Domain.Service
{
    /// <summary>
    /// The ProtoMember numbers identify fields in the protobuf encoding, so renumbering or reusing
    /// them would misread data stored earlier.
    /// </summary>
    [ProtoContract]
    public class PIAdapterService : Record
    {
        /// <summary>
        /// Both strings start empty rather than null, so readers see an empty string until a value
        /// is assigned.
        /// </summary>
        private string serviceAccount = string.Empty;
        private string serviceName = string.Empty;

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<PIAdapterService>(this);
        }
        #region Member Variable Definitions
        #region Regular Field Declarations
        #endregion Regular Field Declarations

        #region Primary Key Fields
        #endregion Primary Key Fields

        #region Common Field Declarations
		/// Name of the PI adapter service
        [DataMember]
        [ProtoMember(1)]
        public string ServiceName
        {
            get { return serviceName; }
            set { Set(ref serviceName, value, nameof(ServiceName)); }
        }

        /// Service account used to run the PI adapter service
        [DataMember]
        [ProtoMember(2)]
        public string ServiceAccount
        {
            get { return serviceAccount; }
            set { Set(ref serviceAccount, value, nameof(ServiceAccount)); }
        }

        /// <summary>
        /// Starts false, so a new record reports the service as not running until set.
        /// </summary>
        private bool isRunning;

        /// Is the service currently running
        [DataMember]
        [ProtoMember(3)]
        public bool IsRunning
        {
            get { return isRunning; }
            set { Set(ref isRunning, value, nameof(IsRunning)); }
        }

        #endregion Common Field Declarations

        #region Extended Properties
        #endregion Extended Properties
        #region Gui Properties
        #endregion Gui Properties
        #endregion
    }
}
