using System;
using System.ServiceModel;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;

namespace Normevex.Core.Interfaces
{
    /// <summary>
    /// Message to be sent across the WCF channel.
    /// </summary>
    [MessageContract]
    public class RemoteFileRequest
    {
        /// <summary>
        /// The field initializers bypass the setters, so these defaults are not passed through
        /// ReconcileDateTime.
        /// </summary>
        protected DateTime startTime = DateTime.MinValue;
        protected DateTime endTime = DateTime.MinValue;
        protected string lastFile = String.Empty;
        protected Guid id = Guid.Empty;
        /// <summary>
        /// Unless set, the request asks for the Folder file type.
        /// </summary>
        protected CrashFileTypes fileType = CrashFileTypes.Folder;

        public RemoteFileRequest()
        {
        }

        /// <summary>
        /// Gets or sets the id.
        /// </summary>
        /// <value>The id.</value>
        [MessageHeader]
        public Guid Id
        {
            get { return id; }
            set { id = value; }
        }

        /// <summary>
        /// Gets or sets the start time.
        /// </summary>
        /// <value>The start time.</value>
        [MessageHeader]
        public DateTime StartTime
        {
            get
            {
                return startTime;
            }
            set
            {
                // Every value set here passes through ReconcileDateTime first, so the getter may
                // return a different value from the one assigned.
                value = TimeAndModeSetting.ReconcileDateTime(value);
                startTime = value;
            }
        }

        /// <summary>
        /// Gets or sets the end time.
        /// </summary>
        /// <value>The end time.</value>
        [MessageHeader]
        public DateTime EndTime
        {
            get
            {
                return endTime;
            }
            set
            {
                value = TimeAndModeSetting.ReconcileDateTime(value);
                endTime = value;
            }
        }

        /// <summary>
        /// Gets or sets the type of the file.
        /// </summary>
        /// <value>The type of the file.</value>
        [System.ServiceModel.MessageHeader]
        public CrashFileTypes FileType
        {
            get
            {
                return fileType;
            }
            set
            {
                fileType = value;
            }
        }

        /// <summary>
        /// Gets or sets the last file.
        /// </summary>
        /// <value>The last file.</value>
        [MessageHeader]
        public string LastFile
        {
            get { return lastFile; }
            // The setter stores null as given. Only the initial value is guaranteed to be an empty
            // string.
            set { lastFile = value; }
        }

    }
}
