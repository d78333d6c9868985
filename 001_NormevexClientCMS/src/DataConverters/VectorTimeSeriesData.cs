/*
 * Pairs an amplitude series with a phase series and reports how much usable data the pair holds. A
 * side counts as present when its series is non-null and has at least one non-null point. Valid
 * vector data further needs each side to have some point flagged DataStatus.Valid; the two valid
 * points need not share a timestamp.
 */
using System.Linq;
using Normevex.Core;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.DataTranslator;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;
using Setpoint.Core;

namespace Normevex.Client.CMS.DataConverters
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
            get { return AmplitudeData != null && AmplitudeData.Points.Any(p => p != null); }
        }

        public bool HasPhaseData
        {
            get { return PhaseData != null && PhaseData.Points.Any(p => p != null); }
        }

        public bool HasVectorData
        {
            get { return HasAmplitudeData && HasPhaseData; }
        }

        public bool HasValidVectorData
        {
            get { return HasVectorData 
                && AmplitudeData.Points.Any(p => p != null && p.Status.HasFlag(DataStatus.Valid))
                && PhaseData.Points.Any(p => p != null && p.Status.HasFlag(DataStatus.Valid)); }
        }

    }
}
