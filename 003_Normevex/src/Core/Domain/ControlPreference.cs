/*
 * Defines a named, serializable UI preference record holding a selection flag, order index,
 * visibility, type, numeric value, description and a start/end time range. It also holds the
 * string constants used as preference names and types. GetPreferenceOrDefault reads these records
 * from the session store by name and falls back to a new default record.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Model;
using Normevex.Core.Interfaces;
using Normevex.Core.Model.Meta;
using ProtoBuf;


namespace Normevex.Core.Domain
{
    [IgnoreDefaultLocalization]
    [DataContract]
    [ProtoContract]
    public class ControlPreference : Record, INamed, IDescribed
    {
        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<ControlPreference>(this);
        }

        /// <summary>
        /// These constants are compared with the Name or PreferenceType of stored records; because
        /// GetPreferenceOrDefault ignores case, names that differ only in case resolve to the same
        /// record.
        /// </summary>
        public const string MeasurementPreference = "Measurement";

        public const string PlotPreference = "Plot";
        public const string HiddenPlotPreference = "HiddenPlot";

        public const string PlotAttributePref = "PlotAttribute";

        public const string ControlPref = "Control";

        public const string CursorsPref = "Cursors";
        public const string TransientFilter = "TransientFilter";
        public const string CMSArchiveTimestamp = "CMSArchiveTimestamp";
        public const string ShowRebMarkersName = "ShowRebMarkersToggle";
        public const string TraceColorName = "TraceColor";
        /// <summary>
        /// SpeedName holds the same text as TrendFilterSpeed, so looking up either one by name
        /// returns the same stored preference.
        /// </summary>
        public const string SpeedName = "Speed";
        public const string TimelineName = "Timeline";
        public const string ShowAssetPath = "PlotHeaderAssetPath";

        public const string ThemeType = "Theme";

        public const string LightPaletteType = "LightPalette";

        /// <summary>
        /// The dark palette's value is Palette, not a name built from the light one, so lookups
        /// must use this constant.
        /// </summary>
        public const string DarkPaletteType = "Palette";

        public const string TrendFilterDirect = "Direct";
        public const string TrendFilterGap = "Gap";
        public const string TrendFilter1XAmplitude = "1X";
        public const string TrendFilter1XPhase = "1X Phase";
        public const string TrendFilter2XAmplitude = "2X";
        public const string TrendFilter2XPhase = "2X Phase";
        public const string TrendFilterNXAmplitude = "NX";
        public const string TrendFilterNXPhase = "NX Phase";
        public const string TrendFilterPosition = "Position";
        public const string TrendFilterTemperature = "Temperature";
        public const string TrendFilterSpeed = "Speed";
        public const string TrendFilterBandpass = "Bandpass";
        public const string TrendFilterOther = "Other";
        public const string TrendFilterAirGapMinMaxAvg = "AirGapMinMaxAvg";
        public const string BodePolarDirectOption = "DIRECTFILTER";
        public const string BodePolar1XOption = "1XFILTER";
        public const string BodePolar2XOption = "2XFILTER";
        public const string BodePolarNXOption = "NXFILTER";

        public const string ShowAttributes = "AttributesControlToggle";
        public const string ShowPageNavigator = "PageNavigatorControlToggle";
        public const string ShowEventsControlToggle = "EventsControlToggle";
        public const string ShowManualScales = "ScalesControlToggle";
        public const string ShowReferences = "References";

        public const string ShowCrankAngleGasForce = "ShowCrankAngleGasForce";
        public const string ShowCrankAngleInertialLoad = "ShowCrankAngleInertialForce";
        public const string ShowCrankAngleRodLoad = "ShowCrankAngleRodLoad";

        private string name = "";

        [DataMember]
        [ProtoMember(1)]
        public string Name
        {
            get { return name; }
            set { Set(ref name, value); }
        }

        private bool isSelected = false;

        [DataMember]
        [ProtoMember(2)]
        public bool IsSelected
        {
            get { return isSelected; }
            set { Set(ref isSelected, value); }
        }

        /// <summary>
        /// The index starts at zero for a new record, as does the selection flag above it, which
        /// starts false.
        /// </summary>
        private int index = 0;

        [DataMember]
        [ProtoMember(3)]
        public int Index
        {
            get { return index; }
            set { Set(ref index, value); }
        }

        // Stores the status of the preference at the client side that would be used to determine if the related control is to be displayed / hidden.
        private bool isVisible = false;

        [DataMember]
        [ProtoMember(4)]
        public bool IsVisible
        {
            get { return isVisible; }
            set { Set(ref isVisible, value); }
        }

        // Helps in determining the preference type.
        private string preferenceType = "";

        [DataMember]
        [ProtoMember(5)]
        public string PreferenceType
        {
            get { return preferenceType; }
            set { Set(ref preferenceType, value); }
        }

        private string description = "";
        /// <summary>
        /// longValue backs Value and starts at zero.
        /// </summary>
        private long longValue;

        [DataMember]
        [ProtoMember(6)]
        [Version(4, 4)]
        public long Value
        {
            get { return longValue; }
            set { Set(ref longValue, value); }
        }

        [DataMember]
        [ProtoMember(7)]
        public string Description
        {
            get { return description; }
            set { Set(ref description, value); }
        }


        /// <summary>
        /// Start and End both default to DateTime.MinValue, so an unset range reads as the minimum
        /// date rather than as an absent value.
        /// </summary>
        private DateTime start = DateTime.MinValue;

        [DataMember]
        [ProtoMember(8)]
        public DateTime Start
        {
            get { return start; }
            set { Set(ref start, value); }
        }

        private DateTime end = DateTime.MinValue;

        [DataMember]
        [ProtoMember(9)]
        public DateTime End
        {
            get { return end; }
            set { Set(ref end, value); }
        }

        /// <summary>
        /// This returns the first preference whose name matches without regard to case, from the
        /// UI store (Session), which the window's control preferences edit. When that store is
        /// missing or closed, or nothing matches, it returns a new unsaved
        /// record with default values and never null. If two stored preferences differ only
        /// in case, the first of them is returned.
        /// </summary>
        public static ControlPreference GetPreferenceOrDefault(string preferenceName)
        {
            // Each condition guards the next: TryGetValue runs only when AllStores is non-null,
            // and IsOpen is read only after a store was found.
            if (All.AllStores != null && All.AllStores.TryGetValue(Normevex.Core.Interfaces.Stores.Session, out var store) && store.IsOpen)
            {
                // NotifyOfCrossThreadDependency tells an attached debugger that evaluating this
                // call may need other threads to run; without a debugger it has no effect.
                Debugger.NotifyOfCrossThreadDependency();
                // preferenceName is the argument passed to Equals, so a null name matches nothing
                // and yields a default record through the ?? fallback.
                return store.All(new ControlPreference()).FirstOrDefault(c => c.Name.Equals(preferenceName, StringComparison.OrdinalIgnoreCase)) ?? new ControlPreference();
            }

            return new ControlPreference();
        }
    }
}
