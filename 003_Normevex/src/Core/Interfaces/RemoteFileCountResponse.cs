using System.ServiceModel;

namespace Normevex.Core.Interfaces
{
    /// <summary>
    /// Message to be sent across the WCF channel.
    /// </summary>
    [MessageContract]
    public class RemoteFileCountResponse
    {
        /// <summary>
        /// An unset response reads as a count of zero.
        /// </summary>
        protected int count;

        public RemoteFileCountResponse()
        {
        }

        /// <summary>
        /// Gets or sets the count.
        /// </summary>
        /// <value>The count.</value>
        [MessageHeader]
        public int Count
        {
            get { return count; }
            set { count = value; }
        }

    }
}
