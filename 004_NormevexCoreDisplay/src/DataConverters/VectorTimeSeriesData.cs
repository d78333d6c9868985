/*
 * Pairs an amplitude series with a phase series, where either one may be null. Properties that are
 * worked out on every read report whether each side has any non-null point and whether both do.
 * They also report whether both sides have at least one point flagged Valid.
 */
using System.Linq;
using Normevex.Core;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;

namespace Normevex.CoreDisplay.DataConverters
{
    public class VectorTimeSeriesData
    {
        public readonly TimeSeriesData AmplitudeData;
        public readonly TimeSeriesData PhaseData;

        public VectorTimeSeriesData(TimeSeriesData amplitudeData, TimeSeriesData phaseData)
        {
            AmplitudeData = amplitudeData;
            PhaseData = phaseData;
        }

        public bool HasAmplitudeData
        {
            get
            {
                return AmplitudeData.IsNotNull() && AmplitudeData.Points.Any(p => p.IsNotNull());
            }
        }

        public bool HasPhaseData
        {
            get
            {
                return PhaseData.IsNotNull() && PhaseData.Points.Any(p => p.IsNotNull());
            }
        }

        public bool HasVectorData
        {
            get
            {
                return HasAmplitudeData && HasPhaseData;
            }
        }

        public bool HasValidVectorData
        {
            get
            {
                // The valid amplitude point and the valid phase point are looked for separately,
                // so they need not share a time.
                return HasVectorData && AmplitudeData.Points.Any(p => p.IsNotNull() && p.Status.HasFlag(DataStatus.Valid)) && PhaseData.Points.Any(p => p.IsNotNull() && p.Status.HasFlag(DataStatus.Valid));
            }
        }
    }
}
