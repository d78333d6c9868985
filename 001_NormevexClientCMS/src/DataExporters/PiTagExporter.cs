/*
 * Builds a setpoint tag export from a PI server. It looks up the PI points whose pointsource
 * equals SETPOINT and keeps those whose instrument tag begins with the given rack prefix, is
 * neither a status nor a diagnostic tag, and has compression on. It then writes their tag
 * information through the inherited WriteSetpointTagInformation and returns the resulting
 * MemoryStream.
 */
using OSIsoft.AF.PI;
using OSIsoft.AF.Search;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Extensions;
using Normevex.CoreDisplay.Adapter;
using Normevex.CoreDisplay.Adapter.AF;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;

namespace Normevex.Client.CMS.DataExporters
{
    public class PiTagExporter : SetpointTagExporter
    {
        /// <summary>
        /// The PI server queried on each export call; it is set once in the constructor.
        /// </summary>
        private readonly PIServer piServer;

        public PiTagExporter(PIServer piServer, ITagResolver tagResolver, int codePage) : base(tagResolver, codePage)
        {
            this.piServer = piServer;
        }

        /// <summary>
        /// Queries PI for tag information and writes information into the output file.
        /// </summary>
        public MemoryStream ExportPiTagInformation(string fileName, string rackNameFilter)
        {

            try
            {
                // The tag manager is built from the inherited FromCodePage value.
                var tagManager = new PiTagManager(FromCodePage);
                var pointSourceQuery = new PIPointQuery("pointsource", AFSearchOperator.Equal, "SETPOINT");
                var pointSourceQueries = new List<PIPointQuery> {pointSourceQuery};

                var piPoints = tagManager.FindPoints(piServer, pointSourceQueries, PiTagManager.PiPointAttributes);
                
                var points = piPoints
                    .Where((e) =>
                    {
                        
                        var result = false;
                        var tag = tagManager.GetPiTagInformation(e, Guid.Empty);
                        // An empty rackNameFilter matches every tag through StartsWith, while a
                        // null one throws, which the catch turns into an empty stream.
                        result =
                            (tag.InstrumentTag.StartsWith(rackNameFilter)) &&
                            (!IsStatusTag(tag.InstrumentTag)) &&
                            (!IsDiagnosticTag(tag.InstrumentTag)) &&
                            tag.IsCompressing > 0;
                        return result;
                    })
                    .ToList();

                    IList<SetpointTagInformation> tagInfoList = new List<SetpointTagInformation>();

                foreach (var point in points)
                {
                    
                    // Tag information is read again here for each kept point, so each point is
                    // looked up twice in total.
                    tagInfoList.Add(tagManager.GetPiTagInformation(point, Guid.Empty));
                }

                return WriteSetpointTagInformation(fileName, tagInfoList, true);
            }
            catch (Exception e)
            {
                // A failure is logged with the filter and file name instead of propagating, and
                // the caller then gets an empty MemoryStream, not null.
                e.Log("Failed to export pi tag information: " + rackNameFilter + " File: " + fileName);
            }

            return new MemoryStream();
        }
    }
}
