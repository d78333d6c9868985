using System.Collections.Generic;
using System.ServiceModel;

namespace Normevex.Core.Interfaces
{
    /// <summary>
    /// Message to be sent across the WCF channel.
    /// </summary>
    [MessageContract]
    public class RemoteFileNamesResponse
    {
        /// <summary>
        /// HasMoreFiles defaults to false.
        /// </summary>
        protected bool hasMoreFiles;
        /// <summary>
        /// The list starts empty and travels as a header, while HasMoreFiles is the body member.
        /// </summary>
        protected IList<string> relativeFilePathList = new List<string>();

        public RemoteFileNamesResponse()
        {
        }

        /// <summary>
        /// Gets or sets the relative file path list.
        /// </summary>
        /// <value>The relative file path list.</value>
        [MessageHeader]
        public IList<string> RelativeFilePathList
        {
            get { return relativeFilePathList; }
            set { relativeFilePathList = value; }
        }

        /// <summary>
        /// Gets or sets the has more files.
        /// </summary>
        /// <value>The has more files.</value>
        [MessageBodyMember]
        public bool HasMoreFiles
        {
            get { return hasMoreFiles; }
            set { hasMoreFiles = value; }
        }

    }
}
