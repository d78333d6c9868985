/*
 * Collects audit artifacts from an AF system and passes each one to the inherited writer. The rack
 * step walks the broadband channels under every root id and reads each channel's RackId. It
 * removes duplicate rack ids, then downloads each rack's "Rack Config" and "Rack Tag Config"
 * files. The AF database and UOM exports both get the PISystem from the provider. The server
 * writes XML for the audit window into the temporary folder, and that file is then streamed to the
 * writer under an "AF" entry name. Failures in the rack step are logged per root or per rack and
 * do not stop the remaining items.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Interfaces;
using OSIsoft.AF;
using OSIsoft.AF.Asset;

namespace Normevex.CoreDisplay.DataExporters
{
    public class AFAuditExporter : AuditExporter
    {
        public AFAuditExporter(IProvider provider, IStore auditStore, IBufferedDataWriter bufferWriter)
            : base(provider, auditStore, bufferWriter, null)
        {
            AuditStore = auditStore;
        }

        protected override void ExportRackConfiguration(IList<CacheId> idList)
        {
            // Find all rack ids
            IList<Guid> allRackIds = new List<Guid>();

            // Each root has its own try block, so a failure on one root is logged and the other
            // roots are still scanned. Rack ids gathered before the failure are kept.
            idList.Each(rootId =>
            {
                try
                {
                    // get all channels
                    var channels = Provider.GetElements((Guid<IAsset>)rootId.Id, NormevexAFElementType.BroadbandChannel);

                    // get rack id of each channel if not empty
                    channels.Each(chanObject =>
                    {
                        // look for rack id
                        var tagObj = Provider.GetAttributeValue(chanObject.AssetId, "RackId",
                            Provider.GetServerTime());

                        // Channels with no RackId value are skipped. A non-null value is cast
                        // straight to Guid, so a value of another type throws into the root's
                        // catch below.
                        if (tagObj.IsNotNull())
                        {
                            allRackIds.Add((Guid)tagObj);
                        }

                    });
                }
                catch (Exception ex)
                {
                    ex.Log("Failed to get rack id");
                }
            });

            // for each rack id, look for "Rack Config/Rack Tag Config"
            allRackIds.Distinct().Each(rackDbId =>
            {
                // If reading either file throws, the rest of that rack is skipped, but the loop
                // still goes on to the next rack.
                try
                {
                    // find AFFiles and export
                    var rackConfigValue = Provider.GetAttributeValue((Guid<IAsset>)rackDbId, "Rack Config",
                        Provider.GetServerTime());

                    // The two attributes are checked separately, so a rack holding only one of the
                    // files still exports it. Each file's own name is used as its entry name.
                    if (rackConfigValue.IsNotNull())
                    {
                        var file = rackConfigValue as AFFile;
                        Writer.WriteInformation(file.Download(), file.Name);
                    }

                    var tagConfigValue = Provider.GetAttributeValue((Guid<IAsset>)rackDbId, "Rack Tag Config",
                        Provider.GetServerTime());

                    if (tagConfigValue.IsNotNull())
                    {
                        var file = tagConfigValue as AFFile;
                        Writer.WriteInformation(file.Download(), file.Name);
                    }
                }
                catch (Exception ex)
                {
                    ex.Log("Failed to get rack configuration");
                }
            });
        }

        protected override void ExportAfDatabase(string temporaryFolder, DateTime auditStartTime, DateTime auditEndTime)
        {
            // export xml to same export folder ('temporaryFolder')
            var typeForTime = Provider as IAFProvider;
            // The provider is used as an IAFProvider. Item1 of the returned tuple is cast to
            // PISystem and Item2 to AFDatabase.
            var afServerAndDatabase = typeForTime.GetServerAndDatabase();

            var server = (PISystem)afServerAndDatabase.Item1;
            var database = (AFDatabase)afServerAndDatabase.Item2;

            // export AF database to XML and then save as audit is expected to
            var afDatabaseTempFilePath = Path.Combine(temporaryFolder, "AuditAfDatabase.xml");
            // The export mode value is passed as given, along with the audit start and end times.
            server.ExportXml(database, (PIExportMode)1024, afDatabaseTempFilePath, auditStartTime, auditEndTime, null);

            // The XML is reopened from the temporary path and stored under AF/AuditAfDatabase.xml.
            // The using block closes the stream once the writer returns.
            using (var file = File.OpenRead(afDatabaseTempFilePath))
            {
                this.Writer.WriteInformation(file, Path.Combine("AF", "AuditAfDatabase.xml"));
            }
        }

        protected override void ExportUomDatabase(string temporaryFolder, DateTime auditStartTime, DateTime auditEndTime)
        {
            // export xml to same export folder ('temporaryFolder')
            var typeForTime = Provider as IAFProvider;
            var afServerAndDatabase = typeForTime.GetServerAndDatabase();

            var server = (PISystem)afServerAndDatabase.Item1;

            // export UOM database to XML and then save as audit is expected to
            var uomDatabaseTempFilePath = Path.Combine(temporaryFolder, "AuditUomDatabase.xml");
            // This follows the same steps as the AF database export, but exports the server's
            // UOMDatabase, so only Item1 of the tuple is needed.
            server.ExportXml(server.UOMDatabase, (PIExportMode)256, uomDatabaseTempFilePath, auditStartTime, auditEndTime, null);

            using (var file = File.OpenRead(uomDatabaseTempFilePath))
            {
                this.Writer.WriteInformation(file, Path.Combine("AF", "AuditUomDatabase.xml"));
            }
        }
    }
}
