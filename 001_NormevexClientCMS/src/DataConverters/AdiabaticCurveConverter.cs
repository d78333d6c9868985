/*
 * Turns a trace's pressure samples into a theoretical adiabatic curve for one cylinder end.
 * Convert takes the non-null samples with the smallest and largest TimeOffset, read here as
 * swept-volume percent. The one with the higher pressure becomes discharge, and that choice also
 * selects the head-end or crank-end curve. CalculateSamplesForCurve reads stroke, diameters,
 * isentropic exponent and clearance from the provider through the trace's Cylinder and Throw
 * relationships. It then builds a closed loop of samples, which replaces trace.NextSamples only
 * when it is non-empty; exceptions are logged and leave the trace unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;


namespace Normevex.Client.CMS.DataConverters
{
    public class AdiabaticCurveConverter: CoreDisplay.Interfaces.IDataConverter
    {
        private const int StandardConversionFactor = 512;

        public void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container, Core.Interfaces.IObjectIndexer config)
        {
            // A null or empty sample list leaves the trace untouched.
            if (trace.NextSamples == null || trace.NextSamples.Count <= 0) return;

            try
            {
                //clone 1st sample as starting point while searching for the extrema
                var minSwept = trace.NextSamples.First(s => s != null).Clone();
                // First throws when every sample is null; the catch below logs that case.
                var maxSwept = trace.NextSamples.First(s => s != null).Clone();

                foreach (var sp in trace.NextSamples.Where(s => s != null))
                {
                    if (sp.TimeOffset < minSwept.TimeOffset) minSwept = sp.Clone();
                    if (sp.TimeOffset > maxSwept.TimeOffset) maxSwept = sp.Clone();
                }

                Log.AtInfo(trace.Description + " min volume #" + minSwept.Double.ToString() + "#" + minSwept.TimeOffset.ToString() + "#" + minSwept.Y.ToString());
                Log.AtInfo(trace.Description + " max volume #" + maxSwept.Double.ToString() + "#" + maxSwept.TimeOffset.ToString() + "#" + maxSwept.Y.ToString());

                // The min-offset sample is discharge on a head-end curve; otherwise the max-offset
                // sample is discharge and the crank-end curve is mirrored later. The offsets are
                // always passed as min then max.
                var convertedSamples = minSwept.Double > maxSwept.Double
                    ? CalculateSamplesForCurve(minSwept, maxSwept, minSwept.TimeOffset, maxSwept.TimeOffset, trace, true)
                    : CalculateSamplesForCurve(maxSwept, minSwept, minSwept.TimeOffset, maxSwept.TimeOffset, trace, false);

                if (convertedSamples.Count > 0)
                {
                    // Every early exit in CalculateSamplesForCurve returns an empty list, so
                    // invalid inputs keep the original samples.
                    trace.NextSamples = convertedSamples;
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to process Adiabatic Converter");
            }
        }

        private static List<DataSample> CalculateSamplesForCurve(DataSample dischargePressureSample, DataSample suctionPressureSample, double minSweptVolumePercent, double maxSweptVolumePercent, Trace trace, bool isHeadChannelCurve)
        {
            var resultSamples = new List<DataSample>();

            // Get cylinder parameters
            var cylRelation = trace.Relationships.First(r => r.Name == "Cylinder");
            // First throws when the trace lacks either relationship; Convert's catch logs it.
            var cylId = Guid<IAsset>.FromRaw(cylRelation.ChildId);
            var throwRelation = trace.Relationships.First(r => r.Name == "Throw");
            var throwId = Guid<IAsset>.FromRaw(throwRelation.ChildId);

            // Missing attributes fall back to 0, which makes the swept volume 0; no curve is then
            // drawn (checked below).
            var stroke = (float)(Container.Provider.GetAttributeValue(ref throwId, "Stroke", DateTime.MaxValue, Unit.MeterId) ?? 0.0f);
            
            var pistonDiameter = (float)(Container.Provider.GetAttributeValue(ref cylId, "HeadRodDiameterProperty", DateTime.MaxValue, Unit.MeterId) ?? 0.0f);
            var headpistonRodDiameter = (float)(Container.Provider.GetAttributeValue(ref cylId, "CrankRodDiameterProperty", DateTime.MaxValue, Unit.MeterId) ?? 0.0f);
            var boreDiameter = (float)(Container.Provider.GetAttributeValue(ref cylId, "BoreDiameterProperty", DateTime.MaxValue, Unit.MeterId) ?? 0.0f);

            // Despite the name, this is a volume: stroke times bore area. For example, stroke 0.2
            // and bore 0.1 give 0.2 × 0.007854 ≈ 0.00157.
            var stroke_AREA = stroke * (Math.PI * Math.Pow(boreDiameter, 2) / 4);


            float k, clearance;

            // Each end subtracts only its own rod's cross-section, and only when that diameter is
            // positive.
            if (isHeadChannelCurve)
            {
                k = (float)(Container.Provider.GetAttributeValue(ref cylId, "HeadIsentropicExponentProperty") ?? 0.0f);

                if (pistonDiameter > 0)
                {
                    stroke_AREA -= stroke * (Math.PI * Math.Pow(pistonDiameter, 2) / 4);
                }

                clearance = (float)(Container.Provider.GetAttributeValue(ref cylId, "ClearanceProperty") ?? 0.0f);
            }
            else
            {
                k = (float)(Container.Provider.GetAttributeValue(ref cylId, "CrankIsentropicExponentProperty") ?? 0.0f);

                if (headpistonRodDiameter > 0)
                {
                    stroke_AREA -= stroke * (Math.PI * Math.Pow(headpistonRodDiameter, 2) / 4);
                }

                clearance = (float)(Container.Provider.GetAttributeValue(ref cylId, "ClearanceProperty") ?? 0.0f);
            }

            // The exponent is shown on the trace even when no curve is produced below.
            trace.Note = k.ToString("0.00");

            // The negated comparisons also reject NaN as well as zero and negative values.
            if (!(k > 0) || !(stroke_AREA > 0))
            {
                return resultSamples;
            }

            // Clearance and offsets are percentages of swept volume. With clearance 10, min offset
            // 0 and volume 0.00157, both clearance_VOLUME and the minimum volume are 0.000157.
            var clearance_VOLUME = (double)clearance / 100 * stroke_AREA;
            var minVAP_OFFSET_VOLUME = (double)minSweptVolumePercent / 100 * stroke_AREA + clearance_VOLUME;
            var maxVAP_OFFSET_VOLUME = (double)maxSweptVolumePercent / 100 * stroke_AREA + clearance_VOLUME;
			
            var Pd = dischargePressureSample.Double;
            var Ps = suctionPressureSample.Double;

            // These are the constants C = P·V^k of the expansion and compression legs.
            var Pd_ADIABATIC = Pd * Math.Pow(minVAP_OFFSET_VOLUME, k);
            var Ps_ADIABATIC = Ps * Math.Pow(maxVAP_OFFSET_VOLUME, k);
            //Make 512 unique samples for the same curve (to get it show nicely in a table)
            var pressureDelta = (Pd - Ps) / StandardConversionFactor;

            // With Pd 5 and Ps 1 the step is 4/512 = 0.0078125; a non-positive step would stop
            // either loop from reaching its bound.
            if (pressureDelta <= 0)
            {
                Log.AtError(string.Format("Found non-positive pressure delta {0} (discharge pressure {1} was less than or equalto suction pressure {2}). Creating adiabatic curve samples failed.", pressureDelta, Pd, Ps));
                return resultSamples;
            }

            // Solving P·V^k = C for V gives (C/P)^(1/k). At P = Pd this returns
            // minVAP_OFFSET_VOLUME, so the first marker lands at the minimum offset.
            var markerVAP_OFFSET = Math.Pow(Pd_ADIABATIC / Pd, 1f / k);

            var firstDataMarker = dischargePressureSample.Clone();
            firstDataMarker.TimeOffset = (markerVAP_OFFSET - clearance_VOLUME) / stroke_AREA * 100.0;
			
            if (!isHeadChannelCurve)
            {
                // Crank-end offsets are mirrored across the stroke as 100 minus the head-end
                // value.
                firstDataMarker.TimeOffset = 100 - firstDataMarker.TimeOffset;
            }
            firstDataMarker.Double = Pd;
			
            resultSamples.Add(firstDataMarker);

            // Each added sample is offset by a further 1000 ticks (0.1 ms) from its source
            // sample's time, so timestamps stay distinct.
            long ticks = 1000;

            var p = Pd - pressureDelta;

            // This is the expansion leg, stepping pressure from just below Pd down to Ps on the
            // discharge constant. It gives roughly 512 points, depending on floating-point
            // rounding.
            while (p >= Ps)
            {
                markerVAP_OFFSET = Math.Pow(Pd_ADIABATIC / p, 1f / k);

                var dataMarker = dischargePressureSample.Clone();
				
                dataMarker.TimeOffset = (markerVAP_OFFSET - clearance_VOLUME) / stroke_AREA * 100.0;
                dataMarker.DateTime = dataMarker.DateTime.AddTicks(ticks);
				
                if (!isHeadChannelCurve)
                {
                    dataMarker.TimeOffset = 100 - dataMarker.TimeOffset;
                }
                dataMarker.Double = p;
                resultSamples.Add(dataMarker);
                p -= pressureDelta;
                ticks += 1000;
            }

            p = Ps;

            // This is the compression leg, stepping from Ps back up to Pd on the suction constant
            // and cloning the suction sample.
            while (p <= Pd)
            {
                markerVAP_OFFSET = Math.Pow(Ps_ADIABATIC / p, 1f / k);

                var dataMarker = suctionPressureSample.Clone();
                dataMarker.TimeOffset = (markerVAP_OFFSET - clearance_VOLUME) / stroke_AREA * 100.0;
                dataMarker.DateTime = dataMarker.DateTime.AddTicks(ticks);
                if (!isHeadChannelCurve)
                {
                    dataMarker.TimeOffset = 100 - dataMarker.TimeOffset;
                }
                dataMarker.Double = p;
                resultSamples.Add(dataMarker);
                p += pressureDelta;
                ticks += 1000;
            }

            // A copy of the first marker with the latest timestamp closes the loop.
            var last = firstDataMarker.Clone();
            last.DateTime = last.DateTime.AddTicks(ticks);
            resultSamples.Add(last);

            return resultSamples;
        }
    }
}
