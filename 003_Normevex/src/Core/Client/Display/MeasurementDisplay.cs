/*
 * Wraps one Data sample and its Measurement for display, turning the raw float value and status
 * bits into formatted text, a unit label, a time range and status-bar colours. Reading Value or
 * ValueNumber first pushes the state bits into Measurement, may swap a throughput unit into
 * DisplayUnit, and then formats through FormatValue. FormatValue substitutes "Invalid" or
 * contact-polarity text when the status or channel type calls for it. DisplayUnit is shared state:
 * Maximum reads whatever the last Value or ValueNumber read left there. Status colour and text
 * come from a per-display dictionary of flags that SetBarColorStatusFlags refreshes from
 * Data.Status. Data and Measurement must both be set before most getters are read.
 */
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Media;
using Normevex.Core.Client.Helpers;
using Normevex.Core.TimeZone;
using Normevex.Core.Domain;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using ProtoBuf;
using SubSonic.SqlGeneration.Schema;

namespace Normevex.Core.Client.Display
{
    [DataContract]
    public class MeasurementDisplay : Record, IActiveItem
    {

        /// <summary>
        /// Thresholds on Maximum minus Minimum used by GetDecimalPlaces, not decimal counts
        /// themselves: a range up to 1 gets three places, below 10 two, below 100 one.
        /// </summary>
        public const float ThreeDecimalPlaces = 1f;
        public const float TwoDecimalPlaces = 10f;
        public const float OneDecimalPlace = 100f;

        /// <summary>
        /// Each read looks the unit up again in Metadata.Store; when UseActiveRecord is false all
        /// four resolve to null, so SetDisplayUnit matches none of them for a non-null unit.
        /// </summary>
        private Unit MBpsUnit => UseActiveRecord ? Metadata.Store.Single<Unit>(Unit.MegaBytesPerSecondId) : null;
        private Unit KBpsUnit => UseActiveRecord ? Metadata.Store.Single<Unit>(Unit.KiloBytesPerSecondId) : null;
        private Unit mbpsUnit => UseActiveRecord ? Metadata.Store.Single<Unit>(Unit.MegaBitsPerSecondId) : null;
        private Unit kbpsUnit => UseActiveRecord ? Metadata.Store.Single<Unit>(Unit.KiloBitsPerSecondId) : null;

        /// <summary>
        /// Optional; when null, DataRange returns the range from data without conversion.
        /// </summary>
        public ITimeZoneService TimeZoneService { get; set; }

        public MeasurementDisplay()
        {

        }

        private Data data;
        /// <summary>
        /// Assigning Data runs the setter, which raises the notifications and registers the same
        /// nine redirects listed below.
        /// </summary>
        public MeasurementDisplay(Data data) : base()
        {
            Data = data;
            // Recomputes the flags so that StatusColor and StatusText match this data
            // straight away.
            SetBarColorStatusFlags(Data.Status);
            // Each call pairs a property of data with the display property named in the last
            // argument: Status is paired with six display properties and Value with three.
            RedirectNotification(data, "Status", "Value");
            RedirectNotification(data, "Status", "IsInvalid");
            RedirectNotification(data, "Status", "StatusColor");
            RedirectNotification(data, "Status", "BarIsVisible");
            RedirectNotification(data, "Status", "StatusTextColor");
            RedirectNotification(data, "Status", "StatusText");
            RedirectNotification(data, "Value", "Value");
            RedirectNotification(data, "Value", "ValueNumber");
            RedirectNotification(data, "Value", "DataRange");
        }

        [IgnoreDataMember]
        public Data Data
        {
            get { return data; }
            // The value must not be null: Data.Status is read right after Set, so null throws
            // NullReferenceException. The redirects are registered against the new instance on
            // each assignment.
            set
            {
                Set(ref data, value, "Data");
                SetBarColorStatusFlags(Data.Status);
                Notify("Value");
                Notify("ValueNumber");
                Notify("DataRange");
                Notify("ValueUnit");
                Notify("ValueSubUnit");
                Notify("StatusColor");
                Notify("BarIsVisible");
                Notify("StatusTextColor");
                Notify("StatusText");
                RedirectNotification(Data, "Status", "Value");
                RedirectNotification(Data, "Status", "IsInvalid");
                RedirectNotification(Data, "Status", "StatusColor");
                RedirectNotification(Data, "Status", "BarIsVisible");
                RedirectNotification(Data, "Status", "StatusTextColor");
                RedirectNotification(Data, "Status", "StatusText");
                RedirectNotification(Data, "Value", "Value");
                RedirectNotification(Data, "Value", "ValueNumber");
                RedirectNotification(Data, "Value", "DataRange");
            }
        }

        private bool measurementSelected;

        [IgnoreDataMember]
        public bool MeasurementSelected
        {
            get
            {
                return measurementSelected;
            }
            set
            {
                // Raises only MeasurementSelectionColor, not MeasurementSelected itself, and does
                // so even when the value is unchanged.
                measurementSelected = value;
                Notify("MeasurementSelectionColor");
            }
        }


        /// <summary>
        /// A new brush is built on each read: blue when selected, transparent otherwise.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public SolidColorBrush MeasurementSelectionColor => new SolidColorBrush(MeasurementSelected ? Colors.Blue : Colors.Transparent);


        [IgnoreDataMember]
        public Measurement Measurement { get; set; }

        /// <summary>
        /// True only when neither the Valid nor the Underspeed bit is set; FormatValue applies a
        /// stricter test, so an Underspeed sample whose unit name lacks "rpm" shows "Invalid" text
        /// while this stays false.
        /// </summary>
        [ProtoIgnore]
        [SubSonicIgnore]
        [IgnoreDataMember]
        public bool IsInvalid
        {
            get
            {
                return !Data.Status.HasFlag(DataStatus.Valid) && !Data.Status.HasFlag(DataStatus.Underspeed);
            }
        }

        /// <summary>
        /// Reading this has side effects: it pushes MeasurementState into Measurement and may
        /// replace DisplayUnit. The result is the number, the unit's display name and the
        /// translated sub-unit; when DisplayUnit is set, the number is first converted with
        /// ConvertTo and the DisplayUnit's name is shown instead.
        /// </summary>
        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public string Value
        {
            get
            {
                Measurement.SetCurrentState(MeasurementState);
                SetDisplayUnit(Data.Value, Measurement.Unit);
                var formatString = DisplayStringFormat.IsNullOrEmpty() ? GetDecimalPlaces() : DisplayStringFormat;
                return DisplayUnit.IsNotNull() ? FormatValue("{0} {1} {2}", Measurement.Unit.ConvertTo(Data.Value, DisplayUnit).ToString(formatString), DisplayUnit.DisplayName, Measurement.SubUnit.Name().Translate()) : FormatValue("{0} {1} {2}", Data.Value.ToString(formatString), Measurement.Unit.DisplayName, Measurement.SubUnit.Name().Translate());
            }
        }

        /// <summary>
        /// Changes DisplayUnit only for the six disk and network rate measurements; for any other
        /// index the previous DisplayUnit is left as it is. For those six it is reset to null
        /// unless the raw value, in the stored unit, is below 1 for a mega unit or above 1000 for a
        /// kilo unit; e.g. 1500 in kilobits per second switches to megabits, while exactly 1 or
        /// 1000 keeps the stored unit.
        /// </summary>
        private void SetDisplayUnit(float value, Unit currentUnit)
        {
            if (Measurement.Index == (int)DiagnosticsDataType.DiskWrittenRateHD || Measurement.Index == (int)DiagnosticsDataType.DiskReadRateHD || Measurement.Index == (int)DiagnosticsDataType.DiskWrittenRateSD || Measurement.Index == (int)DiagnosticsDataType.DiskReadRateSD || Measurement.Index == (int)DiagnosticsDataType.EthrAdptRcvedRate || Measurement.Index == (int)DiagnosticsDataType.EthrAdptrSentRate)
            {
                Unit sendSpecificDisplayUnit = null;
                // Bit and byte units are tested separately, so a bit-rate unit only ever switches
                // to the other bit-rate unit and a byte-rate unit to the other byte-rate unit.
                if (currentUnit == mbpsUnit && value < 1)
                {
                    sendSpecificDisplayUnit = kbpsUnit;
                }
                if (currentUnit == kbpsUnit && value > 1000)
                {
                    sendSpecificDisplayUnit = mbpsUnit;
                }
                if (currentUnit == MBpsUnit && value < 1)
                {
                    sendSpecificDisplayUnit = KBpsUnit;
                }
                if (currentUnit == KBpsUnit && value > 1000)
                {
                    sendSpecificDisplayUnit = MBpsUnit;
                }
                DisplayUnit = sendSpecificDisplayUnit;
            }
        }

        /// <summary>
        /// Set as a side effect of reading Value or ValueNumber, and read by Maximum; null means
        /// the stored unit is shown unconverted.
        /// </summary>
        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public Unit DisplayUnit { get; set; }

        /// <summary>
        /// Same steps as Value but yields the number alone, without unit or sub-unit text;
        /// FormatValue can still replace it with "Invalid" or contact text.
        /// </summary>
        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public string ValueNumber
        {
            get
            {
                Measurement.SetCurrentState(MeasurementState);
                SetDisplayUnit(Data.Value, Measurement.Unit);
                var formatString = DisplayStringFormat.IsNullOrEmpty() ? GetDecimalPlaces() : DisplayStringFormat;
                return DisplayUnit.IsNotNull() ? FormatValue("{0}", Measurement.Unit.ConvertTo(Data.Value, DisplayUnit).ToString(formatString)) : FormatValue("{0}", Data.Value.ToString(formatString));
            }
        }

        /// <summary>
        /// Built from data's own range; each end is passed through ConvertUTCToConfigTimeZone when
        /// a time zone service is set.
        /// </summary>
        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public Range<DateTime> DataRange
        {
            get
            {
                if (TimeZoneService.IsNotNull())
                {
                    var range = this.data.ToRange();
                    return new Range<DateTime>(TimeZoneService.ConvertUTCToConfigTimeZone(range.Start), TimeZoneService.ConvertUTCToConfigTimeZone(range.End));
                }
                else
                {
                    return this.data.ToRange();
                }
            }
        }

        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public string DisplayStringFormat { get; set; }

        private MeasurementDisplay maximumMeasurement;
        private MeasurementDisplay minimumMeasurement;
        /// <summary>
        /// Each setter raises its change notification on every assignment, even when the value is
        /// unchanged.
        /// </summary>
        public MeasurementDisplay MaximumMeasurement { get => maximumMeasurement; set { maximumMeasurement = value; Notify("MaximumMeasurement"); } }
        public MeasurementDisplay MinimumMeasurement { get => minimumMeasurement; set { minimumMeasurement = value; Notify("MinimumMeasurement"); } }


        /// <summary>
        /// Uses whatever DisplayUnit the last Value or ValueNumber read left, since it does not
        /// call SetDisplayUnit; without a DisplayUnit it returns Measurement.Maximum with default
        /// ToString formatting, ignoring formatString.
        /// </summary>
        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public string Maximum
        {
            get
            {
                var formatString = DisplayStringFormat.IsNullOrEmpty() ? GetDecimalPlaces() : DisplayStringFormat;
                return DisplayUnit.IsNotNull() ? FormatValue("{0}", Measurement.Unit.ConvertTo(Measurement.Maximum, DisplayUnit).ToString(formatString)) : Measurement.Maximum.ToString();
            }
        }

        /// <summary>
        /// Always the raw Measurement.Minimum with default formatting, with no unit conversion or
        /// chosen decimal places.
        /// </summary>
        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public string Minimum
        {
            get
            {
                return Measurement.Minimum.ToString();
            }
        }

        /// <summary>
        /// Shared formatter for Value and ValueNumber. formatItems[0] must be the formatted number,
        /// since the discrete-input branch parses it back; the other items are used only by the
        /// final string.Format branch.
        /// </summary>
        private string FormatValue(string format, params string[] formatItems)
        {
            Data.IsNull().Throws<InvalidOperationException>("Data was not configured");
            Measurement.IsNull().Throws<InvalidOperationException>("Measurement was not configured");
            Measurement.Unit.IsNull().Throws<InvalidOperationException>("Unit was not configured");

            string formattedValue;

            // Invalid unless the Valid bit is set, or the Underspeed bit is set on a unit whose
            // lowercased name contains "rpm".
            if (!Data.Status.HasFlag(DataStatus.Valid) && (!Data.Status.HasFlag(DataStatus.Underspeed) || !Measurement.Unit.Name.ToLower().Contains("rpm")))
            {
                formattedValue = "Invalid".Translate();
            }
            else if (Measurement.Parent.IsNotNull() && Measurement.Parent.TypeId == Channel.DiscreteInputChannelType &&
                    All.AllStores.ContainsKey(Stores.Online))
            {
                // Discrete inputs, when the Online store exists, ignore format and the unit and
                // sub-unit items; the result is the number followed by contact or unit text.
                double valueNumber = 0;
                var contactDisplay = string.Empty;
                if (formatItems.Length >= 1)
                {
                    valueNumber = Convert.ToDouble(formatItems[0]);
                }
                // For digital-state units the first Contact in the Online store with this
                // measurement's Id decides the On/Off text; e.g. 1 on an ActiveOpenLogicHigh
                // contact whose Maximum is 1 gives "1 = " plus the translated ContactPolarityOn.
                if (Measurement.UnitId == Unit.DigitalStateUnitId)
                {
                    var correspondingContact =
                        All.AllStores[Stores.Online]
                            .All<Contact>(new Contact())
                            .FirstOrDefault(cont => cont.MeasurementId == this.Measurement.Id);
                    if (correspondingContact.IsNotNull())
                    {
                        contactDisplay = GetContactDisplay(valueNumber, correspondingContact, this.Measurement);
                    }
                    // The "= " prefix is added even when no contact is found or the value matches
                    // neither limit, leaving "= " with empty text after it.
                    contactDisplay = "= " + contactDisplay;
                }
                else if (Measurement.UnitId != Unit.UnitlessId)
                {
                    contactDisplay = Measurement.Unit.DisplayName;
                }

                // For unitless measurements contactDisplay stays empty, so the result ends in a
                // trailing space.
                formattedValue = $"{valueNumber} {contactDisplay}";
            }
            else
            {
                formattedValue = string.Format(format, formatItems);
            }

            return formattedValue;
        }

        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public string ValueUnit
        {
            get
            {
                // Returns an empty string for discrete inputs when the Online store exists, since
                // FormatValue already puts unit or contact text into the value there.
                if(this.Measurement.Parent.IsNotNull() && this.Measurement.Parent.TypeId == Channel.DiscreteInputChannelType && 
                    All.AllStores.ContainsKey(Stores.Online))
                {
                    return "";
                }
                else
                {
                    Data.IsNull().Throws<InvalidOperationException>("Data was not configured");
                    Measurement.IsNull().Throws<InvalidOperationException>("Measurement was not configured");
                    Measurement.Unit.IsNull().Throws<InvalidOperationException>("Unit was not configured");

                    return $"{Measurement.Unit.DisplayName}";
                }
            }
        }

        /// <summary>
        /// Maps a value equal to the measurement's Minimum or Maximum to On/Off text: for
        /// ActiveClosedLogicLow the minimum is On and the maximum Off, for ActiveOpenLogicHigh the
        /// reverse. Comparison is exact equality, so any other value or polarity gives an empty
        /// string.
        /// </summary>
        private string GetContactDisplay(double valueNumber, Contact correspondingContact, Measurement measurement)
        {
            var contactDisplay = string.Empty;
            if (correspondingContact.SafeContactPolarity == DiscreteContactPolarity.ActiveClosedLogicLow && valueNumber == measurement.Minimum)
            {
                contactDisplay = "ContactPolarityOn".Translate();
            }
            else if (correspondingContact.SafeContactPolarity == DiscreteContactPolarity.ActiveClosedLogicLow && valueNumber == measurement.Maximum)
            {
                contactDisplay = "ContactPolarityOff".Translate();
            }
            else if (correspondingContact.SafeContactPolarity == DiscreteContactPolarity.ActiveOpenLogicHigh && valueNumber == measurement.Minimum)
            {
                contactDisplay = "ContactPolarityOff".Translate();
            }
            else if (correspondingContact.SafeContactPolarity == DiscreteContactPolarity.ActiveOpenLogicHigh && valueNumber == measurement.Maximum)
            {
                contactDisplay = "ContactPolarityOn".Translate();
            }            
            return contactDisplay;
        }

        /// <summary>
        /// Translated name of Measurement.SubUnit after the same three guards as FormatValue; Data
        /// is checked though its value is not used.
        /// </summary>
        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public string ValueSubUnit
        {
            get
            {
                Data.IsNull().Throws<InvalidOperationException>("Data was not configured");
                Measurement.IsNull().Throws<InvalidOperationException>("Measurement was not configured");
                Measurement.Unit.IsNull().Throws<InvalidOperationException>("Unit was not configured");

                return $"{Measurement.SubUnit.Name().Translate()}";
            }
        }
        /// <summary>
        /// Refreshes the flags from Data.Status when Data is set, then returns the colour of the
        /// first flagged entry. With Data null the flags keep their last values, and if they were
        /// never computed none is set and First throws InvalidOperationException.
        /// </summary>
        [ProtoIgnore]
        [SubSonicIgnore]
        [IgnoreDataMember]
        public Color StatusColor
        {
            get
            {
                if (Data.IsNotNull())
                {
                    SetBarColorStatusFlags(Data.Status);
                }
                return barColorsHierarchy.First(keyValue => barColorsHierarchy[keyValue.Key].FlagSet).Value.Color;
            }
        }

        /// <summary>
        /// Black text on a yellow (Alert) bar, white otherwise; reading StatusColor here also
        /// refreshes the flags.
        /// </summary>
        [SubSonicIgnore]
        [IgnoreDataMember]
        public SolidColorBrush StatusTextColor
        {
            get
            {
                Measurement.SetCurrentState(MeasurementState);
                var color = new SolidColorBrush(Colors.White);

                if (this.StatusColor.Equals(Colors.Yellow))
                {
                    color = new SolidColorBrush(Colors.Black);
                }

                return color;
            }
        }
        /// <summary>
        /// The text is the StringTable entry named after the key of the first flagged entry, e.g.
        /// Invalid when the Valid bit is missing and the Underspeed bits are not all present.
        /// Assignments are discarded.
        /// </summary>
        [ProtoIgnore]
        [SubSonicIgnore]
        [IgnoreDataMember]
        public string StatusText
        {
            get
            {
                Measurement.SetCurrentState(MeasurementState);
                SetBarColorStatusFlags(Data.Status);
                return StringTable.Get(barColorsHierarchy.First(keyValue => barColorsHierarchy[keyValue.Key].FlagSet).Key.Name());
            }
            set
            {

            }
        }
        /// <summary>
        /// The four status bits 21 to 24 shifted down to a value from 0 to 15; e.g. a status of
        /// 0x00600000 gives 3. Assignments are discarded.
        /// </summary>
        [ProtoIgnore]
        [SubSonicIgnore]
        [IgnoreDataMember]
        public int MeasurementState
        {
            get
            {
                return ((int)this.Data.Status & 0x01E00000) >> 21;
            }
            set { }
        }

        /// <summary>
        /// BarIsVisible hides the bar whenever StatusColor equals this default(Color), which is the
        /// colour of the Underspeed and Invalid entries.
        /// </summary>
        public static Color NotVisible = default(Color);

        /// <summary>
        /// Held by each display, so SetBarColorStatusFlags sets only this display's flags. Status
        /// and colour are picked as the first entry with FlagSet in the dictionary's enumeration
        /// order, which gives the priority Underspeed, Invalid, Danger, Alert, Valid.
        /// </summary>
        private readonly Dictionary<DataStatus, BarColorHierarchy> barColorsHierarchy =
            new Dictionary<DataStatus, BarColorHierarchy>
            {
                {
                    DataStatus.Underspeed, new BarColorHierarchy
                    {
                        Flag = DataStatus.Underspeed,
                        Color = NotVisible,
                        FlagSet = false
                    }
                },
                {
                    DataStatus.Invalid, new BarColorHierarchy
                    {
                        Flag = DataStatus.Invalid,
                        Color = NotVisible,
                        FlagSet = false
                    }
                },
                {
                    DataStatus.MeasurementStatusDanger, new BarColorHierarchy
                    {
                        Flag = DataStatus.DataStatusChannelDanger,
                        Color = Colors.Red,
                        FlagSet = false
                    }
                },
                {
                    DataStatus.MeasurementStatusAlert, new BarColorHierarchy
                    {
                        Flag = DataStatus.DataStatusChannelAlert,
                        Color = Colors.Yellow,
                        FlagSet = false
                    }
                },
                {
                    DataStatus.Valid, new BarColorHierarchy
                    {
                        Flag = DataStatus.Valid,
                        Color = Colors.Green,
                        FlagSet = false
                    }
                }
            };

        /// <summary>
        /// Hidden when Underspeed or Invalid is the first flagged entry, since their colour is
        /// NotVisible; Visible for Danger, Alert or Valid.
        /// </summary>
        [ProtoIgnore]
        [SubSonicIgnore]
        [IgnoreDataMember]
        public Visibility BarIsVisible
        {
            get { return StatusColor != NotVisible ? Visibility.Visible : Visibility.Hidden; }
        }

        public bool ActiveItem { get; set; }

        /// <summary>
        /// Chooses a numeric format from the measurement's span: e.g. Minimum 0 and Maximum 50 give
        /// a range of 50, which is not under 10 but under 100, so "N1". A range of exactly 1 still
        /// gets "N3", while exactly 10 falls to "N1".
        /// </summary>
        private string GetDecimalPlaces()
        {
            var valRange = Measurement.Maximum - Measurement.Minimum;

            string decimalPlaces;
            if (valRange <= ThreeDecimalPlaces)
            {
                decimalPlaces = "N3";
            }
            else if (valRange < TwoDecimalPlaces)
            {
                decimalPlaces = "N2";
            }
            else if (valRange < OneDecimalPlace)
            {
                decimalPlaces = "N1";
            }
            else
            {
                decimalPlaces = "N0";
            }
            return decimalPlaces;
        }

        /// <summary>
        /// Sets each key's flag true only when all of that key's bits are present in status, then
        /// forces Invalid true whenever the Valid bit is missing, overriding what the loop set for
        /// it. e.g. Valid plus the MeasurementStatusAlert bits flags Alert and Valid, and Alert
        /// wins by order; the danger bits without Valid also flag Invalid, which comes first and
        /// hides the bar.
        /// </summary>
        private void SetStatusFlags(uint status, IEnumerable<DataStatus> statusKeys, Action<DataStatus, bool> boolAssignment)
        {
            foreach (var statusKey in statusKeys)
            {
                if ((status & (int)statusKey) == (int)statusKey)
                {
                    boolAssignment(statusKey, true);
                }
                else
                {
                    boolAssignment(statusKey, false);
                }
            }

            if ((status & (uint)DataStatus.Valid) != (uint)DataStatus.Valid)
            {
                boolAssignment(DataStatus.Invalid, true);
            }
        }

        /// <summary>
        /// Writes FlagSet on this display's own entries; the ContainsKey check always passes here
        /// because only dictionary keys, and DataStatus.Invalid, which is one of them, are passed
        /// in.
        /// </summary>
        private void SetBarColorStatusFlags(uint status)
        {
            SetStatusFlags(status, barColorsHierarchy.Keys,
                (statusKey, value) =>
                {
                    barColorsHierarchy.ContainsKey(statusKey).If(() => { barColorsHierarchy[statusKey].FlagSet = value; });
                });
        }
    }
}
