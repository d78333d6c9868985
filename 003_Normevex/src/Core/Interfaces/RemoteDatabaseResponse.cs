/*
 * WCF message contract describing where a database lives. Machine, drive, database name and
 * storage path travel as headers, and the folder list as the body.
 */
using System.Collections.Generic;
using System.ServiceModel;

namespace Normevex.Core.Interfaces
{
    [MessageContract]
    public class RemoteDatabaseResponse
    {
        /// <summary>
        /// Starts every string empty and Folders as an empty list, so a new response has no null
        /// members.
        /// </summary>
        public RemoteDatabaseResponse()
        {
            //Blank
            DatabaseName = string.Empty;
            MachineName = string.Empty;
            StoragePath = string.Empty;
            DriveLetter = string.Empty;

            //Default
            Folders = new List<string>();
        }

        [MessageHeader]
        public string MachineName { get; set; }
        [MessageHeader]
        public string DriveLetter { get; set; }
        [MessageHeader]
        public string DatabaseName { get; set; }
        [MessageHeader]
        public string StoragePath { get; set; }

        [MessageBodyMember]
        public IList<string> Folders { get; set; }
    }
}
