namespace Normevex.Core.Domain.Service
{
    using Normevex.Core.Domain.CMS;

    /// <summary>
    /// The records of one offline (import or export) rack that the backfill settings editors fill
    /// in together: the rack, its collection job and its destination, with the AF server and
    /// database the import goes to.
    /// </summary>
    public class RackBackfillConfigurationView
    {
        public RackCollectionConfiguration RackConfig { get; set; }

        public RackJobConfiguration CollectionInfo { get; set; }

        public AdapterDatabase Destination { get; set; }

        public string AFServer { get; set; }

        public string AFDatabase { get; set; }
    }
}
