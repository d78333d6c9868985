/*
 * Builds the dot samples for a channel-marker trace: one gray dot for the marker's own point and
 * one dot for each line trace in the container, each placed at an angle read from the attribute
 * provider. Every angle goes through GetAngle and then through Compensate. Compensate checks the
 * "Direction Of Rotation" attribute of the marker's point, so all dots are placed in the marker's
 * sense of rotation. The finished list replaces trace.NextSamples, with the marker's own dot
 * first.
 */
using Autofac;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.DataConverters;
using Normevex.CoreDisplay.Interfaces;
using Setpoint.Core.Client.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace Normevex.Client.CMS.DataConverters
{
    public class AirGapChannelTraceConverter : IDataConverter
    {
        public void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container,
            IObjectIndexer config)
        {
            // Any other kind of trace is left untouched, including its NextSamples.
            if (!trace.IsChannelMarker)
                return;

            var dataSamples = new List<DataSample>();

            var phaseTriggerSample = createPhaseTriggerSample(trace, container, timeSeriesData);
            dataSamples.Add(phaseTriggerSample);

            var lines = container.Traces.Where(x => x.IsLine).ToList();
            foreach (var dataTrace in lines)
            {
                // First throws if a line trace has no HasAsset relationship, which ends the whole
                // conversion.
                var rel = dataTrace.Relationships.First(x => x.TypeId == DataReference.HasAsset);
                var angle = Container.Provider.GetAngle(Guid<IAsset>.FromRaw(rel.ChildId));
                //compensate angle for provider rotation
                angle = Compensate(Container.Provider, trace.PointId, angle);

                // The sample carries no real time; the compensated angle is its value.
                var sampleDataPoint = new DataSample(DateTime.MinValue, angle)
                {
                    Description = dataTrace.AssetName
                };

                UI.Update(() => { sampleDataPoint.DotColor = dataTrace.Brush; });

                dataSamples.Add(sampleDataPoint);
            }

            // Each sample is prepended, so the log text lists samples in reverse order with a
            // trailing separator: for A then B it reads "(B; b); (A; a); ".
            var str = dataSamples.Aggregate("",
                (acc, v) => $"({v.Description}; {v.Double})" + "; " + acc);

            Log.AtDebug("Channels from AF: " + str, "Convert");
            trace.NextSamples = dataSamples;
        }

        private DataSample createPhaseTriggerSample(Trace trace, Container container,
            IList<TimeSeriesData> timeSeriesData)
        {
            var angle = Container.Provider.GetAngle(trace.PointId);
            angle = Compensate(Container.Provider, trace.PointId, angle);
            var phaseTrigger = new DataSample(DateTime.MinValue, angle)
            {
                Description = trace.AssetName
            };

            UI.Update(() =>
            {
                phaseTrigger.DotColor = Brushes.Gray;
            });
            return phaseTrigger;
        }

        public static float Compensate(IAttributeProvider provider, Guid<IAsset> phaseTriggerIdGuid, float angle)
        {
            DirectionOfRotation DOR_Value = provider.GetAttributeValueOrDefault<DirectionOfRotation>(
                ref phaseTriggerIdGuid,
                "Direction Of Rotation");
            // Both sides are compared as ints.
            if ((int)DOR_Value == (int)DirectionOfRotation.CounterClockwise)
            {
                // Zero stays zero and any other angle is mirrored: 90 becomes 270, and 300 becomes
                // 60.
                angle = angle == 0 ? angle : 360 - angle;
            }

            return angle;
        }
    }
}
