/*
 * Exports the PI points of one rack as Setpoint tag information in a stream. It asks the PI server
 * for points whose pointsource is SETPOINT, then keeps only the ones that pass four checks: the
 * instrument tag starts with the rack filter, it is not a status tag, it is not a diagnostic tag,
 * and compression is on. Each kept point becomes a SetpointTagInformation, and the list goes to
 * the inherited writer. Any exception is logged with the rack and file name, and an empty stream
 * is returned instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Normevex.Core.Client;
using Normevex.Core.Domain.CMS;
using Normevex.CoreDisplay.Adapter;
using Normevex.Core.Extensions;
using Normevex.CoreDisplay.Adapter.AF;
using OSIsoft.AF.PI;
using OSIsoft.AF.Search;

namespace Normevex.CoreDisplay.DataExporters
{
    public class PiTagExporter : SetpointTagExporter
    {
        private readonly PIServer piServer;

        public PiTagExporter(PIServer piServer, ITagResolver tagResolver, int codePage) : base(tagResolver, codePage)
        {
            this.piServer = piServer;
        }

        public MemoryStream ExportPiTagInformation(string fileName, string rackNameFilter)
        {
            try
            {
                // The tag manager uses the code page supplied through the base constructor when it
                // reads point attributes.
                var tagManager = new PiTagManager(this.FromCodePage);

                //The Setpoint DCS PI points will be the only ones with this point source
                var query = new PIPointQuery("pointsource", AFSearchOperator.Equal, "SETPOINT");

                IList<PIPoint> pointList = tagManager.FindPoints(piServer, new List<PIPointQuery> { query },
                                                                PiTagManager.PiPointAttributes);
                //Rack name is in the PI Tag name
                var filteredPointList = pointList.Where(e =>
                        {
                            var returnVal = false;
                            // Tag information is built here only to filter, and built again at the
                            // foreach below for the points that pass.
                            var tagInfo = tagManager.GetPiTagInformation(e, Guid.Empty);
                            // The filter is a prefix match on the instrument tag, so an empty
                            // filter keeps every tag. A null filter makes StartsWith throw; the
                            // catch logs that and returns an empty stream.
                            returnVal = tagInfo.InstrumentTag.StartsWith(rackNameFilter); // Filter based on Rack Name
                            returnVal = returnVal && !IsStatusTag(tagInfo.InstrumentTag); // Busses have "STATUS" at the end of their tag: filter it out
                            returnVal = returnVal && !IsDiagnosticTag(tagInfo.InstrumentTag);
                            returnVal = returnVal && tagInfo.IsCompressing > 0; // Filter out old points that did not get deleted.
                            return returnVal;
                        }).ToList();

                var tagInformationList = new List<SetpointTagInformation>();
                foreach (var piPoint in filteredPointList)
                {
                    tagInformationList.Add(tagManager.GetPiTagInformation(piPoint, Guid.Empty));
                }

                return WriteSetpointTagInformation(fileName, tagInformationList, true, false);
            }
            catch (System.Exception ex)
            {
                ex.Log("Failed to export pi tag information: " + rackNameFilter + " File: " + fileName);
            }
            // On failure the caller gets an empty stream rather than an exception, just as it
            // would when no points pass the filter.
            return new MemoryStream();
        }
    }
}
