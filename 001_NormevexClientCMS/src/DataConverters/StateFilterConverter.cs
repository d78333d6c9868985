/*
 * When the global state filter is active, the trace has a machine name, and related series exist,
 * this rewrites ActiveConverterSamples so that only samples whose state is empty or matches the
 * selected state name remain. Runs of hidden samples become visual gaps marked by null entries. A
 * segment that ends because of a hidden sample is closed with a copy of its last shown sample,
 * placed one tick later with Status 0.
 */
using Normevex.Core;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;
using System.Collections.Generic;
using System.Linq;

namespace Normevex.Client.CMS.DataConverters
{
    public class StateFilterConverter : IDataConverter
    {
        public void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container, IObjectIndexer config)
        {
            GeneralPreference generalPreference = GeneralPreference.GetGlobalPreference();
            string stateName = generalPreference.SelectedStateFilter;
            if (!(generalPreference.IsStateFilterActive && !trace.MachineName.IsNullOrEmpty()
                && DataConverterHelpers.GetRelationedSeries(trace, timeSeriesData).Any()))
            { return; }

            List<DataSample> convertedSamples = trace.ActiveConverterSamples;
            List<DataSample> newSamples = new List<DataSample>();
            DataSample prevSample = null;

            foreach (DataSample dataSample in convertedSamples)
            {
                if (dataSample == null)
                {
                    // A null is added only after a shown sample, so consecutive nulls and hidden
                    // runs collapse into one gap.
                    if (prevSample != null)
                    {
                        //visual gap
                        newSamples.Add(null);
                        prevSample = null;
                    }
                    continue;
                }
                // Samples with an empty state always pass, whatever state name is selected.
                if (dataSample.State.IsEmpty() || dataSample.State.Name == stateName)
                {
                    //show sample
                    newSamples.Add(dataSample);
                    prevSample = dataSample;

                }
                else
                {
                    if (prevSample != null)
                    {
                        //close the segment with a sample just after the previous one
                        DataSample newSample = new DataSample(prevSample.DateTime.AddTicks(1), prevSample.Double)
                        {
                            Status = 0,
                            State = prevSample.State
                        };

                        newSamples.Add(newSample);

                        //Create visual gap
                        newSamples.Add(null);
                        prevSample = null;
                    }
                    //otherwise ignore the sample
                }
            }
            // The filtered list replaces the trace's active samples rather than editing the old
            // list.
            trace.ActiveConverterSamples = newSamples;
        }
    }
}
