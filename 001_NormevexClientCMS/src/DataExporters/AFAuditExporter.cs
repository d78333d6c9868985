/*
 * Exports audit material from an AF-based provider through the writer inherited from
 * AuditExporter: rack configuration files and XML exports of the AF and unit-of-measure databases.
 * The rack export first walks the Channel elements under each root to collect their RackId
 * attribute values, then removes duplicates and downloads the two configuration file attributes of
 * each rack. The database exports need the provider to also implement IAFProvider. Each one writes
 * an XML file into the temporary folder and then streams it to the writer under a name inside an
 * AF folder.
 */
using System.Collections.Generic;
using Normevex.Core.Interfaces;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Model;
using Normevex.Core.Extensions;

using Normevex.Client.CMS;

namespace Normevex.Client.CMS.DataExporters
{
    public class AFAuditExporter : AuditExporter
    {
        /// <summary>
        /// Passes null as the fourth base argument. The provider must also implement IAFProvider,
        /// or the two database exports fail on the cast.
        /// </summary>
        public AFAuditExporter(IProvider provider, IStore auditStore, IBufferedDataWriter bufferWriter)
            : base(provider, auditStore, bufferWriter, null)
        {

        }

        protected override void ExportRackConfiguration(IList<CacheId> idList)
        {
            List<Guid<IAsset>> allRackIds = new();
            // Errors are caught per root id. If one root fails, for example because a RackId value
            // is not a System.Guid and the cast below throws, the error is logged, the rest of
            // that root's channels are skipped, and later roots still run.
            Core.Extensions.EnumerableExtensions.Each(idList, (rootId) =>
            {
                try
                {
                    Guid<IAsset> rootAssetId = Guid<IAsset>.FromRaw(rootId.Id);
                    IList<Location> chans = Provider.GetElements(ref rootAssetId, Core.Interfaces.NormevexAFElementType.Channel);
                    Core.Extensions.EnumerableExtensions.Each(chans, (chanObject) =>
                    {
                        Guid<IAsset> chanAssetId = chanObject.AssetId;
                        // The attribute is read at the provider's current server time. A channel
                        // with no value adds nothing.
                        object rackId = Provider.GetAttributeValue(ref chanAssetId, "RackId", Provider.GetServerTime());
                        if (rackId is not null)
                            allRackIds.Add(Guid<IAsset>.FromRaw((System.Guid)rackId));
                    }

                   );
                }
                catch (System.Exception ex)
                {
                    ex.Log("Failed to get rack id");
                }

            }
          );


            // Several channels can point to the same rack, so Distinct makes sure each rack's
            // files are written only once.
            foreach (Guid<Core.Interfaces.IAsset> rackId in System.Linq.Enumerable.Distinct(allRackIds))
            {
                Guid<IAsset> rackAssetId = rackId;
                try
                {
                    // Both file attributes share one try block. An exception on the first one
                    // leaves the second unread for that rack, but the loop still goes on to the
                    // next rack.
                    object rackConfigFileValue = Provider.GetAttributeValue(ref rackAssetId, "Rack Config", Provider.GetServerTime());
                    if (rackConfigFileValue is not null)
                    {
                        OSIsoft.AF.Asset.AFFile aff = rackConfigFileValue as OSIsoft.AF.Asset.AFFile;
                        // The downloaded content is written under the AFFile's own name.
                        this.Writer.WriteInformation(aff.Download(), aff.Name);

                    }
                    object rackTagConfigFileValue = Provider.GetAttributeValue(ref rackAssetId, "Rack Tag Config", Provider.GetServerTime());
                    if (rackTagConfigFileValue is not null)
                    {
                        OSIsoft.AF.Asset.AFFile aff = rackTagConfigFileValue as OSIsoft.AF.Asset.AFFile;
                        this.Writer.WriteInformation(aff.Download(), aff.Name);
                    }
                }
                catch (System.Exception ex)
                {
                    ex.Log("Failed to get rack configuration");

                }
            }

        }

        protected override void ExportAfDatabase(string temporaryFolder, System.DateTime auditStartTime, System.DateTime auditEndTime)
        {
            System.Tuple<object, object> serverAndDatabase = ((Normevex.CoreDisplay.Interfaces.IAFProvider)this.Provider).GetServerAndDatabase();
            OSIsoft.AF.PISystem piSystem = (OSIsoft.AF.PISystem)serverAndDatabase.Item1;
            OSIsoft.AF.AFDatabase afDatabase = (OSIsoft.AF.AFDatabase)serverAndDatabase.Item2;
            string exportedFullFileName = System.IO.Path.Combine(temporaryFolder, "AuditAfDatabase" + ".xml");
            // ExportXml receives the audit start and end times together with a numeric export
            // mode.
            piSystem.ExportXml(afDatabase, (OSIsoft.AF.PIExportMode)1024
                , exportedFullFileName, auditStartTime, auditEndTime, null);
            // The using block closes the file as soon as WriteInformation returns, so the writer
            // must finish reading the stream inside that call. This method does not delete the
            // temporary file.
            using (System.IO.FileStream exportedFile = System.IO.File.OpenRead(exportedFullFileName))
            {
                this.Writer.WriteInformation(exportedFile, System.IO.Path.Combine("AF", "AuditAfDatabase" + ".xml"));
            }
        }

        protected override void ExportUomDatabase(string temporaryFolder, System.DateTime auditStartTime, System.DateTime auditEndTime)
        {
            System.Tuple<object, object> serverAndDatabase = ((Normevex.CoreDisplay.Interfaces.IAFProvider)this.Provider).GetServerAndDatabase();
            OSIsoft.AF.PISystem piSystem = (OSIsoft.AF.PISystem)serverAndDatabase.Item1;
            string exportedFullFileName = System.IO.Path.Combine(temporaryFolder, "AuditUomDatabase" + ".xml");
            // Follows the same steps as ExportAfDatabase but exports the PI system's UOM database,
            // so only Item1 of the tuple is used.
            piSystem.ExportXml(piSystem.UOMDatabase, (OSIsoft.AF.PIExportMode)256
                , exportedFullFileName, auditStartTime, auditEndTime, null);
            using (System.IO.FileStream exportedFile = System.IO.File.OpenRead(exportedFullFileName))
            {
                this.Writer.WriteInformation(exportedFile, System.IO.Path.Combine("AF", "AuditUomDatabase" + ".xml"));
            }
        }
    }
}
