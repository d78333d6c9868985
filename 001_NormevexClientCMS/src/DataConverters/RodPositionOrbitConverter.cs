/*
 * Builds a rod-position orbit from two raw timebase waveforms, reusing the OrbitConverter base for
 * the orbit itself and overriding only how the probe pair, the center gap and the revolution count
 * are obtained. The constructor turns off phase shifting and blank-bright use and turns on gap
 * offsetting before any conversion runs.
 */
using System.Collections.Generic;
using System.Linq;

using Normevex.Core;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.DataConverters;
using Normevex.CoreDisplay.Interfaces;

namespace Normevex.Client.CMS.DataConverters
{
    public class RodPositionOrbitConverter : OrbitConverter
    {
        public RodPositionOrbitConverter()
            : base(false)
        {
            UseBlankBright = false;
            // The base class reads these three flags during conversion, so they must be set here
            // in the constructor.
            DoPhaseShift = false; // LINX field has calculated it previously, so don't shift phase here
            OffsetByGap = true;
        }

        /// <summary>
        /// Takes the first series of each raw waveform type (A and B) from the trace data; a
        /// missing type yields null, which goes to ProbePair.FromConfig unchanged along with the "X
        /// Point" and "Y Point" labels.
        /// </summary>
        protected override ProbePair GetProbePair(IList<TimeSeriesData> timeSeriesData, IObjectIndexer config)
        {
            var tsdList = timeSeriesData.ToList();
            var orbitASeries = DataConverterHelpers.GetTypeSpecificSeries(tsdList,
                    DataReference.HasRawTimebaseWaveformA).FirstOrDefault();
            var orbitBSeries = DataConverterHelpers.GetTypeSpecificSeries(tsdList,
                    DataReference.HasRawTimebaseWaveformB).FirstOrDefault();

            return ProbePair.FromConfig(orbitASeries, orbitBSeries, "X Point", "Y Point", config);
        }

        /// <summary>
        /// The vector's first component comes from GetCenterGap called with true and the second
        /// from the same call with false.
        /// </summary>
        protected override Vector GetCenterGap(Trace trace, IObjectIndexer config)
        {
            return new Vector(
                    DataConverterHelpers.GetCenterGap(trace, config, true), 
                    DataConverterHelpers.GetCenterGap(trace, config, false));
        }

        /// <summary>
        /// One more than the global recip revolutions preference; for example, a preference of 2
        /// gives 3 revolutions.
        /// </summary>
        protected override int GetRevolutions()
        {
            return RecipPreference.GetGlobalPreference().NumberOfRecipRevolutions + 1;
        }
    }
}
