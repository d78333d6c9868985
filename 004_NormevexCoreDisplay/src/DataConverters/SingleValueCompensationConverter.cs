/*
 * Corrects a single trend cursor sample by subtracting a stored reference vector from it, using
 * the A or the B amplitude and phase references. The base converter builds the sample from the
 * first point of the series for the first time source that is not Stored. It calls Modify only
 * when invalid samples are shown or the sample's status has bit value 2 set. Modify then looks up
 * the Stored reference series, checks their first points and overwrites the sample in place. A
 * false return makes the base class clear the trace's next samples, so no cursor is drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.DataTranslator;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.DataConverters;

namespace Normevex.CoreDisplay.DataConverters
{
    public class SingleValueCompensationConverter : SingleValueConverter 
    {
        /// <summary>
        /// GetValue tries these IDs in order and stops at the first match, so an A series wins over
        /// a B series when both exist.
        /// </summary>
        private static readonly List<Guid> XDataReferencesIds = new List<Guid>
                                                                    {
                                                                        DataReference.HasAmplitudeA,
                                                                        DataReference.HasAmplitudeB
                                                                    };

        private static readonly List<Guid> YDataReferencesIds = new List<Guid>
                                                                    {
                                                                        DataReference.HasPhaseA,
                                                                        DataReference.HasPhaseB
                                                                    };

        public SingleValueCompensationConverter()
            : base(XDataReferencesIds, YDataReferencesIds, TimeSources.Stored)
        {
            traceErrorMessage = "NoCompensation";      
        }

        public override bool Modify(Trace trace, DataSample value, IList<TimeSeriesData> series)
        {
            TimeSeriesData A = GetXValue(series, XDataReferencesIds, TimeSources.Stored);
            // GetXValue only forwards to the shared GetValue, so passing the Y IDs here still
            // finds the phase reference.
            TimeSeriesData P = GetXValue(series, YDataReferencesIds, TimeSources.Stored);

            if (A == null || P == null || A.Points.Count <= 0 || P.Points.Count <= 0)
            {
                trace.AppendError("UnknownError".Translate() + " " + trace.NameId);
                return false;
            }

            NormevexValue aValue = A.Points[0];
            NormevexValue pValue = P.Points[0];

            // A zero status is reported as missing compensation, separately from the
            // invalid-reference error below, so each case gives its own message.
            if (aValue == null || pValue == null || aValue.Status == 0 || pValue.Status == 0)
            {
                trace.AppendError("NoCompensation".Translate() + " " + trace.NameId);
                return false;
            }

            // Both reference readings must carry the Valid bit.
            if (!aValue.Status.HasFlag(DataStatus.Valid) || !pValue.Status.HasFlag(DataStatus.Valid))
            {
                trace.AppendError("InvalidReferenceDataError".Translate() + " " + trace.NameId);
                return false;
            }

            var measuredVector = PolarVector.FromDataSample(value);
            var referenceVector = new PolarVector(aValue.DataValue, pValue.DataValue);
            var result = measuredVector - referenceVector;
            // Amplitude replaces the main value and phase replaces both Y and RawY, so no
            // uncorrected phase is left on the sample.
            value.Double = result.Amplitude;
            value.RawY = value.Y = result.Phase;
            return true;
        }
    }
}
