using System;
using System.IO;
using System.ServiceModel;

namespace Normevex.Core.Interfaces
{
    /// <summary>
    /// Message to be sent across the WCF channel.
    /// </summary>
    [MessageContract]
    public class RemoteFileResponse : IDisposable
    {
        protected string relativeFilePath = String.Empty;
        /// <summary>
        /// Content starts as an empty MemoryStream, so it is not null before Dispose.
        /// </summary>
        protected Stream content = new MemoryStream();

        public RemoteFileResponse()
        {
        }

        /// <summary>
        /// Gets or sets the relative file path.
        /// </summary>
        /// <value>The relative file path.</value>
        [MessageHeader]
        public string RelativeFilePath
        {
            get { return relativeFilePath; }
            set { relativeFilePath = value; }
        }

        /// <summary>
        /// Gets or sets the data.
        /// </summary>
        /// <value>The data.</value>
        [MessageBodyMember]
        public Stream Content
        {
            get { return content; }
            set { content = value; }
        }


        #region Dispose
        public void Dispose()
        {
            // Dispose only drops the reference. The stream is not closed or disposed here, so
            // whoever supplied it still closes it.
            content = null;
        }
        #endregion
    }
}
