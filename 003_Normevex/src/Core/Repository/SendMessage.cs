using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.Core.Repository
{
    /// <summary>
    /// A whole store sent to the repository: the records as a stream in the body, the rest in the
    /// headers.
    /// </summary>
    [MessageContract]
    public class SendMessage
    {
        [MessageHeader]
        public Stores Store { get; set; }

        /// <summary>
        /// One record of each type the new database holds, so its tables are made.
        /// </summary>
        [MessageHeader]
        public IList<Record> Migrations { get; set; }

        [MessageHeader]
        public string Path { get; set; }

        /// <summary>
        /// Whether the records are migrated from an older configuration.
        /// </summary>
        [MessageHeader]
        public bool Migrate { get; set; }

        [MessageBodyMember]
        public Stream Body { get; set; }
    }
}
