using System.ServiceModel;

namespace Normevex.Core.Interfaces
{
    /// <summary>
    /// Message to be sent across the WCF channel.
    /// </summary>
    [MessageContract]
    public class RemoteFileNamesRequest
    {
        /// <summary>
        /// Both headers start as empty strings. The setters store null as given.
        /// </summary>
        protected string lastFile = string.Empty;
        protected string subDirectory = string.Empty;

        /// <summary>
        /// Every member is a message header, so this message has no body.
        /// </summary>
        public RemoteFileNamesRequest()
        {
        }

        /// <summary>
        /// Gets or sets the last file.
        /// </summary>
        /// <value>The last file.</value>
        [MessageHeader]
        public string LastFile
        {
            get { return lastFile; }
            set { lastFile = value; }
        }

        /// <summary>
        /// Gets or sets the sub directory.
        /// </summary>
        /// <value>The sub directory.</value>
        [MessageHeader]
        public string SubDirectory
        {
            get { return subDirectory; }
            set { subDirectory = value; }
        }
    }
}
