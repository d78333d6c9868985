/*
 * Builds the samples of a polar airgap chart on the channel-marker trace. There is one gray point
 * at the phase-trigger angle and one point per line trace at its sensor angle, coloured with that
 * trace's brush. Angles come from a ChannelReader over Container.Provider and pass through
 * Compensate, which mirrors them when the phase trigger turns counterclockwise. The finished list
 * replaces the marker trace's NextSamples.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using Normevex.Core;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;

namespace Normevex.CoreDisplay.DataConverters
{
    /// <summary>
    /// Converts an airgap channel into multiple traces of a polar chart.
    /// </summary>
    public class AirGapChannelTraceConverter : IDataConverter
    {
        private ChannelReader channelReader;

        public AirGapChannelTraceConverter()
        {
            // The reader is bound to the static Container.Provider at construction, not to the
            // container passed to Convert.
            channelReader = new ChannelReader(Container.Provider);
        }

        public void Convert(
            IList<TimeSeriesData> timeSeriesData, Trace trace,
            Container container, IObjectIndexer config)
        {
            // Only the marker trace carries the whole chart; every other trace returns without
            // change.
            if (!trace.IsChannelMarker) 
            {
                return;
            }

            List<DataSample> samples = new List<DataSample>();
            {
                float angle = channelReader.GetAngle(trace.PointId);
                angle = Compensate(Container.Provider, trace.PointId, angle);

                DataSample phaseTrigger = new DataSample(default(System.DateTime), angle) { Description = trace.AssetName };
                Core.Client.UI.Update(() => { phaseTrigger.DotColor = System.Windows.Media.Brushes.Gray; });

                samples.Add(phaseTrigger);

                List<Trace> dataTraces = container.Traces.Where(x => x.IsLine).ToList();
                foreach (Trace dataTrace in dataTraces)
                {
                    // First throws if a line trace has no HasAsset relationship, and nothing in
                    // this method catches it.
                    Relationship rel = dataTrace.Relationships.First(x => x.TypeId == DataReference.HasAsset);

                    float value = channelReader.GetAngle(rel.ChildId);
                    // Sensor angles use the phase trigger's direction of rotation (trace.PointId),
                    // not their own asset's, so all points share one frame.
                    value = Compensate(Container.Provider, trace.PointId, value);

                    DataSample sensor = new DataSample(default(System.DateTime), value) { Description = dataTrace.AssetName };
                    Core.Client.UI.Update(() => { sensor.DotColor = dataTrace.Brush; });
                    samples.Add(sensor);
                }

                // Each item is prepended, so the log lists the sensors in reverse order with the
                // phase trigger last.
                string result = samples.Aggregate("", (acc, v) => string.Format("({0}; {1})", v.Description, v.Double) + "; " + acc);

                Log.AtDebug("Channels from AF: " + result, "Convert");
            }

            trace.NextSamples = samples;
        }

        /// <summary>
        /// Mirrors an angle for counterclockwise rotation, so 90 becomes 270; any other direction
        /// returns the angle unchanged. The direction is read at DateTime.MinValue and cast
        /// straight to DirectionOfRotation.
        /// </summary>
        internal static float Compensate(Core.Interfaces.IAttributeProvider provider, Guid phaseTriggerIdGuid, float angle)
        {
            DirectionOfRotation dirOfRot = (DirectionOfRotation)provider.GetAttributeValue(
                Normevex.Core.Model.Guid<Normevex.Core.Interfaces.IAsset>.FromRaw(phaseTriggerIdGuid), "Direction Of Rotation",
                DateTime.MinValue);

            if (dirOfRot == DirectionOfRotation.CounterClockwise)
            {
                angle = 360 - angle;
            }

            return angle;
        }
    }
}
