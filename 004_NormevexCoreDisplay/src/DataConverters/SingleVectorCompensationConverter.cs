/*
 * Builds one compensated cursor sample for a trace that shows either the amplitude or the phase of
 * a vector, choosing which by whether the trace name contains "Phase". Convert gathers the trace's
 * own amplitude or phase series plus series from its paired trace. It then sets aside a speed
 * series for the speed lookup, clears earlier errors and hands the remaining series to the base
 * PopulateTrace. That call builds the sample and calls Modify. Modify subtracts the Stored
 * reference vector and writes amplitude or phase into the sample's main value, using the same name
 * test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.DataConverters;

namespace Normevex.CoreDisplay.DataConverters
{
    public class SingleVectorCompensationConverter : SingleValueConverter 
    {
        /// <summary>
        /// Each list holds one ID, so the base lookup either finds that one relationship or returns
        /// null.
        /// </summary>
        private static readonly List<Guid> XDataReferencesIds = new List<Guid>
                                                                    {
                                                                        DataReference.HasAmplitude,
                                                                    };

        private static readonly List<Guid> YDataReferencesIds = new List<Guid>
                                                                    {
                                                                        DataReference.HasPhase,
                                                                    }; 
        /// <summary>
        /// Used both as a substring test to classify a trace and as a suffix to pair traces; for
        /// example, "Fan" pairs with "FanPhase".
        /// </summary>
        private const string Phase = "Phase";

        public SingleVectorCompensationConverter()
            : base(XDataReferencesIds, YDataReferencesIds, TimeSources.Stored)
        {
            traceErrorMessage = "NoCompensation";
        }

        public override void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container, IObjectIndexer config)
        {
            var compSeries = BuildSeriesForCompensation(trace, timeSeriesData, container);

            // When neither the trace's own series nor its paired series were found, the method
            // returns early and the trace, including its errors, is left untouched.
            if (compSeries.IsNullOrEmpty())
                return;

            var speedSeries = DataConverterHelpers.GetSeriesWithTypeIds(compSeries, new List<Guid>
                                                                                        {
                                                                                            DataReference.HasManySpeeds,
                                                                                            DataReference.HasSpeed,
                                                                                            DataReference.HasSampleSpeed
                                                                                        });

            // Only the first speed series is taken out; any further speed series stay in
            // compSeries.
            if (speedSeries.Count != 0)
            {
                //Speed is optional
                // We remove the speed series because we are now going to send it as piSpeedTracePoints
                compSeries.Remove(compSeries.FirstOrDefault(ts => ts == speedSeries.First()));
            }

            // If we still have our custom series data (besides speed), we'll populate the trace
            if (compSeries.Count > 0)
            {
                // Errors are cleared before PopulateTrace so that the messages Modify appends
                // describe only this conversion.
                trace.ClearErrors();

                // this is the one we filter out the default speeds to create this set of data, so this data
                // is the one we want as far as clearing the trace
                trace.ClearData = compSeries.First().ClearData;

                // Drops any remaining HasManySpeeds series, while extra HasSpeed or HasSampleSpeed
                // series stay in the list.
                var nonSpeedSeriesList = compSeries.Where(t => t.RelationshipTypeID != DataReference.HasManySpeeds).ToList();

                // Null when no speed series was found.
                var piSpeedTracePoints = speedSeries.Any() ? speedSeries.First().Points : null;

                PopulateTrace(trace: trace, series: nonSpeedSeriesList, piSpeedTracePoints: piSpeedTracePoints, eventPoints: null, container: container);
            }    
        }

        public override bool Modify(Trace trace, DataSample value, IList<TimeSeriesData> series)
        {
            // Both lookups use GetXValue, which only forwards to GetValue, so the Y IDs still
            // locate the phase reference.
            TimeSeriesData A = GetXValue(series, XDataReferencesIds, TimeSources.Stored);
            TimeSeriesData P = GetXValue(series, YDataReferencesIds, TimeSources.Stored);

            if (A == null || P == null || !A.Points.Any() || !P.Points.Any())
            {
                trace.AppendError("UnknownError".Translate() + " " + trace.NameId);
                return false;
            }

            NormevexValue aValue = A.Points[0];
            NormevexValue pValue = P.Points[0];

            if (aValue == null || pValue == null || aValue.Status == 0 || pValue.Status == 0)
            {
                trace.AppendError("NoCompensation".Translate() + " " + trace.NameId);
                return false;
            }

            // Bit value 2 is the same bit PopulateTrace tests on the measured sample before
            // calling Modify; a reference without it is reported as invalid rather than missing.
            if (!aValue.Status.HasFlag(2u) || !pValue.Status.HasFlag(2u))
            {
                trace.AppendError("InvalidReferenceDataError".Translate() + " " + trace.NameId);
                return false;
            }

            var value1 = PolarVector.FromDataSample(value);
            var value2 = new PolarVector(aValue.DataValue, pValue.DataValue);
            var result = value1 - value2;

            // A phase trace keeps phase as its main value and amplitude in Y. For example,
            // "FanPhase" gets result.Phase in Double, while "Fan" gets result.Amplitude.
            if (trace.Name.Contains(Phase))
            {
                value.Double = result.Phase;
                value.RawY = value.Y = result.Amplitude;
            }
            else
            {
                value.Double = result.Amplitude;
                value.RawY = value.Y = result.Phase;
            }

            return true;
        }

        /// <summary>
        /// Takes the trace's related series and keeps the latest unique ones. Of those, it keeps
        /// only amplitude series for a non-phase trace or only phase series for a phase trace, then
        /// appends what GetRelatedTrace returns for the paired trace.
        /// </summary>
        IList<TimeSeriesData> BuildSeriesForCompensation(Trace trace, IList<TimeSeriesData> timeSeriesData, Container container)
        {
            var relatedSeries = DataConverterHelpers.GetRelationedSeries(trace, timeSeriesData);

            var relatedReferences = DataConverterHelpers.GetLatestUniqueSeries(relatedSeries).ToList();
            var compSeries = new List<TimeSeriesData>();

            foreach (var item in relatedReferences)
            {
                // A series type outside both ID lists is never added, so speed and other related
                // series are dropped here.
                if (XDataReferencesIds.Contains(item.RelationshipTypeID) && !trace.Name.Contains(Phase))
                    compSeries.Add(item);

                if (YDataReferencesIds.Contains(item.RelationshipTypeID) && trace.Name.Contains(Phase))
                    compSeries.Add(item);

            }

            var secondTraceSeries = GetRelatedTrace(container, trace, timeSeriesData, compSeries);
            compSeries.AddRange(secondTraceSeries);

            return compSeries;
        }

        /// <summary>
        /// Finds the paired trace by name and the relationship type to look for on it. A phase
        /// trace such as "FanPhase" pairs with a container trace "Fan" and searches amplitude. A
        /// plain trace "Fan" pairs with "FanPhase" and searches phase.
        /// </summary>
        private List<TimeSeriesData> GetRelatedTrace(Container container, Trace trace, IList<TimeSeriesData> timeSeriesData, List<TimeSeriesData> compensationSeries)
        {
            List<TimeSeriesData> series=new List<TimeSeriesData>();

            // Without a container or its traces there is no pairing, so an empty list comes back
            // and only the trace's own series are used.
            if (container == null || container.Traces == null)
                return series;

            Guid searchType = new Guid();
            Guid refId = new Guid();

            // Traces without a name are skipped, and the loop stops at the first trace whose name
            // matches exactly.
            foreach (var relatedTrace in container.Traces.Where(t => t.Name != null))
            {
                if (trace.Name.Contains(Phase))
                {
                    searchType = DataReference.HasAmplitude;
                    if ((relatedTrace.Name + Phase) == trace.Name)
                    {
                        refId = relatedTrace.Id;
                        break;
                    }
                }
                else
                {
                    if ((trace.Name + Phase) == relatedTrace.Name)
                    {
                        searchType = DataReference.HasPhase;
                        refId = relatedTrace.Id;
                        break;
                    }
                }           
            }

            foreach( var s in compensationSeries) {
                series.Append(timeSeriesData.Where(ts=>ts != null && ts.RelationshipTypeID == searchType
                                                                   && ts.RequestedTimestamp == s.RequestedTimestamp
                                                                   && ts.AssociatedId == refId));
            }

            // Reduced with the same latest-unique helper that BuildSeriesForCompensation applies
            // to the trace's own series.
            series = DataConverterHelpers.GetLatestUniqueSeries(series).ToList();
            return series;
        }  
    }
}
