using System;
using System.Collections.Generic;
using System.ServiceModel;
using Normevex.Core.Domain;

namespace Normevex.Core.Interfaces
{
    /// <summary>
    /// Message to be sent across the WCF channel.
    /// </summary>
    [MessageContract]
    public class RemoteHasData
    {
        protected DateTime timestamp = DateTime.MinValue;

        public RemoteHasData()
        {
            // IdList starts empty and travels as the body.
            IdList = new List<Guid>();
            // This goes through the setter, so the MinValue field default is replaced by the
            // reconciled MaxValue.
            Timestamp = DateTime.MaxValue;
        }

        /// <summary>
        /// Gets or sets the timestamp.
        /// </summary>
        /// <value>The timestamp.</value>
        [MessageHeader]
        public DateTime Timestamp
        {
            get
            {
                return timestamp;
            }
            set
            {
                value = TimeAndModeSetting.ReconcileDateTime(value);
                timestamp = value;
            }
        }

        /// <summary>
        /// Gets or sets the id list.
        /// </summary>
        /// <value>The id list.</value>
        [MessageBodyMember]
        public IList<Guid> IdList { get; set; }
    }



}
