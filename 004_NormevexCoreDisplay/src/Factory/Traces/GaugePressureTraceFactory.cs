/*
 * Builds one gauge pressure trace per cylinder channel waveform of a throw, in either the time or
 * the displaced volume domain given at construction. Create lists channels with GetWaveforms,
 * including placeholders for missing channels, and GetTrace turns each into a trace.
 * ShowWhenConstantPressure decides whether only placeholders, shown as "Constant", or only real
 * channels are drawn. Each trace takes its y scale from the user's preferred scale types for that
 * waveform, with the plot type's default as a fallback. Passing true to the base constructor makes
 * CreateTraces call Create even when the throw has no cylinder pressure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Interfaces;
using Normevex.Client.CMS.DataConverters;
using Normevex.Client.CMS.PlotFactory.Traces;

namespace Normevex.CoreDisplay.Factory.Traces
{
    /// <summary>
    ///     Gauge Pressure Trace Factory
    /// </summary>
    public class GaugePressureTraceFactory : RecipTraceFactory
    {
        /// <summary>
        ///     Default Constructor.
        /// </summary>
        public GaugePressureTraceFactory(PlotTypes pt)
            : base(true)
        {
            // With these defaults, direct head and crank channels are listed too, and only real,
            // non-constant channels are drawn.
            CylinderOnly = false;
            DataConverter = DataConverterReference.RecipTimeType;
            ShowWhenConstantPressure = false;
            plotType = pt;
        }

        /// <summary>
        /// Converter type written onto every trace this factory builds.
        /// </summary>
        public Guid<IDataConverter> DataConverter { get; set; }
        public bool ShowWhenConstantPressure { get; set; }
        /// <summary>
        /// Text id whose translation is added to each channel trace name. When set, it also makes
        /// each trace depend on the adiabatic curves toggle preference.
        /// </summary>
        public string TitlePostfixTextId { get; set; }
        /// <summary>
        /// When true, channels sitting directly under the throw are left out of the list, so only
        /// channels under cylinder assets remain.
        /// </summary>
        public bool CylinderOnly { get; set; }

        /// <summary>
        /// Default gauge pressure scale for the plot type, used when the user has no preferred
        /// scale type for it. Any plot type other than time domain or displaced volume gets the
        /// trend scale and a logged warning.
        /// </summary>
        public ScaleType GaugePressure
        {
            get
            {
                switch (plotType)
                {
                    case PlotTypes.TimeDomain:
                        return ScaleType.Resolve(ScaleType.CrankAngleGaugePressureId);

                    case PlotTypes.DisplacedVolume:
                        return ScaleType.Resolve(ScaleType.DisplacedVolumeGaugePressureId);

                    default:
                        Log.AtWarning("defaulting to trend gauge pressure scale type!");
                        return ScaleType.Resolve(ScaleType.GaugePressureId);
                }
            }
        }

        /// <summary>
        /// Only entries that are placeholders, with a null location, or that have a selected
        /// channel are passed on. Each is built on its own through GetTrace.
        /// </summary>
        protected override IEnumerable<Trace> Create(Location recipThrow, ScaleType xScaleType)
        {
            var ts = new List<Trace>();
            var wfs = recipThrow.GetWaveforms(true, CylinderOnly);
            foreach (var channelWaveformOrderHead in wfs)
            {
                if (channelWaveformOrderHead.Item1 == null || channelWaveformOrderHead.Item1.IsSelected)
                    ts.Append(GetTrace(recipThrow, channelWaveformOrderHead, xScaleType));
            }
            return ts;
        }

        /// <summary>
        /// Returns null when the entry is a generic recip channel, when it does not match the
        /// constant filter, or when the adiabatic toggle is off.
        /// </summary>
        private Trace GetTrace(Location recipThrow, Tuple<Location, Guid<IAsset>, int, RecipChannelOptions> channelWaveformOrderHead,
            ScaleType xScaleType)
        {
            // A null location marks a placeholder that GetWaveforms adds for a missing cylinder
            // channel.
            var isConstant = channelWaveformOrderHead.Item1 == null;

            if (channelWaveformOrderHead.Item4 == RecipChannelOptions.GenericRecip) 
                return null;

            // The entry is kept when the two flags agree. ShowWhenConstantPressure true keeps only
            // placeholders, and false keeps only real channels.
            if (ShowWhenConstantPressure && isConstant || ((!ShowWhenConstantPressure) && (!isConstant)))
            {
                // For example, a channel named HE with a postfix id gives "HE " plus the
                // translated postfix. A placeholder is always named "Constant".
                var name = isConstant
                    ? "Constant"
                    : channelWaveformOrderHead.Item1.Name + GetTraceTitle();
                // Cylinder order is taken from the tuple, so the relationship points at the
                // sibling cylinder with the same order attribute, under the fixed name "Cylinder".
                var trs = new List<Relationship>().AppendThrow(recipThrow).AppendCylinder(recipThrow,
                    channelWaveformOrderHead.Item3, "Cylinder").AppendWaveform(channelWaveformOrderHead).AppendSpeed();
                var wasFound = true;
                Trace t = null;
                // Without a postfix id the trace is always built. With one, the first preference
                // named SHOWADIABATICCURVESTOGGLE, compared in upper case, decides through its
                // IsSelected flag. If no such preference exists, the trace is still built.
                if (!string.IsNullOrEmpty(TitlePostfixTextId))
                {
                    var first = All.AllStores[Stores.ControlPreference].All(new ControlPreference()).FirstOrDefault(
                        pref => pref.Name.ToUpper() == "SHOWADIABATICCURVESTOGGLE");
                    if (first.IsNotNull())
                        wasFound = first.IsSelected;
                }
                if (wasFound)
                {
                    //NOTE: all recip preferences are in the recip engineering unit, so trace the gauge pressure in accordance to the user's specified engineering unit
                    var scaleTypes =
                        Container.Provider.GetPreferred(channelWaveformOrderHead.Item2, "", PreferenceType.ScaleType) as IList<ScaleType>;
                    // The first preferred scale type whose PlotTypes equals this factory's plot
                    // type wins.
                    var userScaleType = scaleTypes.FirstOrDefault(x =>
                        x.PlotTypes == plotType);

                    if (userScaleType == null)
                    {
                        Log.AtWarning(
                            $"Found no scale type for {plotType}; using {GaugePressure.DisplayName} fallback instead!");
                        userScaleType = GaugePressure;
                    }
                    var trace = CreateTrace(recipThrow, channelWaveformOrderHead.Item1, Guid.Empty,
                        name, trs, userScaleType.UnitId, xScaleType);
                    trace.SubUnit = SubUnits.AssetAttribute;
                    trace.Scale = Scale.CreateFromScaleType(userScaleType);
                    trace.ConverterTypeId = DataConverter;
                    trace.TraceTitle = name;
                    t = trace;
                }
                return t;
            }
            return null;
        }
        /// <summary>
        /// Returns an empty string when no postfix id is set, so the channel name stays unchanged.
        /// </summary>
        private string GetTraceTitle()
        {
            var title = string.Empty;
            if (!string.IsNullOrEmpty(TitlePostfixTextId))
            {
                title += " " + TitlePostfixTextId.Translate();
            }
            return title;
        }

        /// <summary>
        /// Set once in the constructor. It picks both the preferred scale type and the fallback
        /// GaugePressure scale.
        /// </summary>
        private readonly PlotTypes plotType;
    }
}
