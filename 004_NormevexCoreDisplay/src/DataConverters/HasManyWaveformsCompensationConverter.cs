/*
 * Picks the pair of series a compensation needs: the front-end-timed series flagged
 * HasManyWaveforms as the measurement, and the back-end-timed HasSpectralWaveform series as its
 * reference.
 */
using Normevex.Core;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using System;
using System.Collections.Generic;
using Normevex.Client.CMS.DataConverters;
namespace Normevex.CoreDisplay.DataConverters
{
    
    public class HasManyWaveformsCompensationConverter : CompensationConverter
    {
        protected override IList<Tuple<TimeSeriesData, TimeSeriesData>> GetCompensationParticipants(IList<TimeSeriesData> relavantSeries)
        {
            List<Tuple<TimeSeriesData, TimeSeriesData>> matches = new List<Tuple<TimeSeriesData, TimeSeriesData>>();

            TimeSeriesData referenceSeries = DataConverterHelpers.GetSpecificSeries(relavantSeries, DataReference.HasSpectralWaveform, TimeSources.BackEnd);

            TimeSeriesData measurementSeries = DataConverterHelpers.GetSpecificSeries(relavantSeries, DataReference.HasManyWaveforms, TimeSources.FrontEnd);

            // If either lookup finds nothing, the list stays empty, so at most one pair is
            // returned, with the measurement first.
            if (measurementSeries != null && referenceSeries != null)
            {
                matches.Add(Tuple.Create(measurementSeries, referenceSeries));
            }

            return matches;
        }

        public HasManyWaveformsCompensationConverter():base(false)
        {
        }
    }
}
