/*
 * Builds adiabatic pressure traces for a reciprocating throw. Create walks the throw's waveforms
 * and passes each selected or context-less entry to GetTrace. GetTrace returns null when the
 * channel is missing or when the session preference ShowAdiabaticCurvesToggle is off. Otherwise it
 * links the throw, cylinder, waveform and speed as relationships, and sets a gauge pressure scale
 * and the adiabatic converter. It then stores the cylinder's isentropic exponent, formatted to two
 * decimals, in the trace's Note.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Client.CMS.DataConverters;
using Normevex.Core.Model;
using Normevex.Core.Client.Helpers;
using Normevex.CoreDisplay.Factory.Traces;

namespace Normevex.Client.CMS.PlotFactory.Traces
{
    public class AdiabaticPressureTraceFactory : RecipTraceFactory
    {
        private const string TitlePostfixTextId = "Adiabatic";
        /// <summary>
        /// Two fixed decimals: an exponent of 1.3 becomes "1.30", and a missing exponent becomes
        /// "0.00".
        /// </summary>
        public const string IsentropicStringFormat = "0.00";

        public AdiabaticPressureTraceFactory() : base(true) { } // plotType is irrelevant in this trace

        /// <summary>
        /// Suffix appended to trace titles, so a channel named X gets the title "X " followed by
        /// the translated text of "Adiabatic".
        /// </summary>
        public static string GetPostfix() { return " " + TitlePostfixTextId.Translate(); }

        protected override IEnumerable<Trace> Create(Location recipThrow, ScaleType xScaleType)
        {
            List<Trace> retval = new List<Trace>();
            foreach (var waveformInfo in recipThrow.GetWaveforms())
            {
                if (waveformInfo.Item1 == null || waveformInfo.Item1.IsSelected) // A null item1 is a virtual channel without a context location
                {
                    retval.Append(GetTrace(recipThrow, waveformInfo, xScaleType));
                }
            }
            return retval;
        }

        private Trace GetTrace(Location recipThrow, Tuple<Location, Guid<IAsset>, int, RecipChannelOptions> waveformInfo, 
            ScaleType xScaleType)
        {
            Location aChannel = waveformInfo.Item1;
            int crankAngleOffset = waveformInfo.Item3;

            // Test not for null not whether it is a WFM
            if (aChannel == null) return null;

            // Check whether this trace is on or off
            bool show = true;
            // The preference is looked up by name in the session store on every call, ignoring
            // case; when no such preference exists the trace is shown.
            ControlPreference preference = Core.Client.Helpers.All.AllStores[Stores.Session].All(new ControlPreference()).FirstOrDefault(pref => pref.Name.Equals("ShowAdiabaticCurvesToggle", StringComparison.InvariantCultureIgnoreCase));
            if (preference != null) show = preference.IsSelected;
            if (!show) return null;

            // Get the trace name first
            string traceTitle = aChannel.Name + GetPostfix();

            // Use the waveforms from the throw as a whole
            List<Relationship> relationships = new List<Relationship>()
                .AppendThrow(recipThrow)
                .AppendCylinder(recipThrow, crankAngleOffset, "Cylinder")
                .AppendWaveform(waveformInfo)
                .AppendSpeed();

            // The pressure scale comes from the adiabatic plot type rather than from the
            // xScaleType argument, which is only handed on to CreateTrace.
            ScaleType xScale = GetGaugePressureScaleType(PlotTypes.Adiabatic);

            var retval = CreateTrace(recipThrow, aChannel, Guid.Empty, traceTitle, relationships,
                xScale.UnitId, xScaleType);
            retval.SubUnit = SubUnits.Trending;
            retval.Scale = Scale.CreateFromScaleType(xScale);
            retval.ConverterTypeId = DataConverterReference.RecipAdiabaticType;
            retval.TraceTitle = traceTitle;

            // The relationship named "Cylinder" is the one AppendCylinder added above, and its
            // ChildId is read as the cylinder asset whose attributes hold the exponents. When it
            // is absent, Note stays unset.
            Relationship throwRel = retval.Relationships.FirstOrDefault(rel => rel.Name == "Cylinder");
            if (throwRel != null)
            {
                // A channel that matches the cylinder's CrankChannelProperty, by name or by asset
                // id string, takes the crank-end exponent; any other channel takes the head-end
                // one. A missing value becomes 0.
                var isentropicExponent = aChannel.Name == Container.Provider.GetAttribute(new Guid<IAsset>(throwRel.ChildId), "CrankChannelProperty").StringValue
                    || aChannel.AssetId.ToString() == Container.Provider.GetAttribute(new Guid<IAsset>(throwRel.ChildId), "CrankChannelProperty").StringValue
                     ? (float)(Container.Provider.GetAttributeValueOrDefault<float?>(new Guid<IAsset>(throwRel.ChildId), "CrankIsentropicExponentProperty") ?? 0f)
                     : (float)(Container.Provider.GetAttributeValueOrDefault<float?>(new Guid<IAsset>(throwRel.ChildId), "HeadIsentropicExponentProperty") ?? 0f);
                retval.Note = isentropicExponent.ToString(IsentropicStringFormat);
            }
            return retval;
        }
    }
}
