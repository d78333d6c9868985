using System;
using System.IO;
using System.ServiceModel;
using Normevex.Core.Domain;

namespace Normevex.Core.Interfaces
{
    /// <summary>
    /// Message to be sent across the WCF channel.
    /// </summary>
    [MessageContract]
    public class RemoteDataResponse
    {
        protected DateTime lastTime = DateTime.MinValue;

        public RemoteDataResponse()
        {
            // Data is a non-null empty stream, and HasMore is false until the sender says
            // otherwise.
            Data = new MemoryStream();
            HasMore = false;
            // Set through the setter, so even this MaxValue default passes through
            // ReconcileDateTime.
            LastTime = DateTime.MaxValue;
        }

        /// <summary>
        /// Gets or sets the has more.
        /// </summary>
        /// <value>The has more.</value>
        [MessageHeader]
        public bool HasMore { get; set; }

        /// <summary>
        /// Gets or sets the last time.
        /// </summary>
        /// <value>The last time.</value>
        [MessageHeader]
        public DateTime LastTime
        {
            get
            {
                return lastTime;
            }
            set
            {
                value = TimeAndModeSetting.ReconcileDateTime(value);
                lastTime = value;
            }
        }

        /// <summary>
        /// Gets or sets the data.
        /// </summary>
        /// <value>The data.</value>
        [MessageBodyMember]
        public Stream Data { get; set; }
    }



}
