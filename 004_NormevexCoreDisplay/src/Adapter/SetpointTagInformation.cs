/*
 * Holds a PI point's settings in a keyed attribute dictionary and exposes them as typed properties
 * for CSV export. Each dictionary-backed getter reads its key and falls back to a default when the
 * key is absent, and each setter writes the key back. As a result, the dictionary handed to the
 * constructor and returned by GetAttributes stays in step with those properties.
 * ExceptionDeviationSetting is derived lazily from the exception properties and cached in the same
 * dictionary. SetpointTagInformationWriteMap tells CsvHelper which properties become columns, with
 * which headers and in what order.
 */
using System;
using System.Collections.Generic;
using CsvHelper.Configuration;
using CsvHelper.TypeConversion;
using Normevex.Core.DataTranslator;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;

namespace Normevex.CoreDisplay.Adapter
{
    public class SetpointTagInformation
    {
        /// <summary>
        /// The Span getter returns this when no span key is stored, which also makes Maximum
        /// default to 100.
        /// </summary>
        public static readonly float SpanDefault = 100f;
        /// <summary>
        /// Keyed by lowercase PI attribute names such as span and excdev, plus
        /// EXCEPTIONDEVIATIONSETTING; the field holds the caller's dictionary reference, not a
        /// copy.
        /// </summary>
        private readonly IDictionary<string, object> attributes;

        /// <summary>
        /// Empty strings, Guid.Empty and a new empty dictionary, so every dictionary-backed
        /// property reports its default until set.
        /// </summary>
        public SetpointTagInformation()
            : this(string.Empty, Guid.Empty, Guid.Empty, string.Empty, new Dictionary<string, object>())
        {}

        public SetpointTagInformation(string path, Guid id, Guid measTypeId, string name, IDictionary<string, object> attributes)
        {
            Id = id;
            MeasurementTypeId = measTypeId;
            Path = path;
            SetpointTagName = name;
            // Both tag names start from the same value and can diverge later through their
            // setters.
            InstrumentTagName = name;
            this.attributes = attributes;
        }

        #region Properties
        /// <summary>
        /// TryGetValue leaves o null when the key is missing, so an absent key and a stored null
        /// look the same and both send callers to their defaults.
        /// </summary>
        private object GetAttribute(string attribute)
        {
            object o;
            attributes.TryGetValue(attribute, out o);
            return o;
        }

        private void SetAttribute(string attribute, object value)
        {
            // Indexer assignment adds or overwrites, so setting a property twice keeps only the
            // last value.
            attributes[attribute] = value;
        }

        public IExceptionDeviation ExceptionDeviationSetting
        {
            get
            {
                // A setting is built only when none is stored and ExceptionDeviation is positive;
                // otherwise whatever is stored is returned, which is null if nothing was ever
                // built or set.
                if (GetAttribute("EXCEPTIONDEVIATIONSETTING") == null && this.ExceptionDeviation > 0)
                {
                    // The built setting is cached, so later changes to excdev, excmax, excmin or
                    // step do not alter it until it is replaced through the setter. Example:
                    // excdev 2 with default excmax 60 and excmin 0 gives a 60-second max span, a
                    // zero min span and an alternate deviation of 0.5.
                    SetAttribute("EXCEPTIONDEVIATIONSETTING", new RackExceptionDeviationSetting(ExceptionDeviation)
                                                              {
                                                                  ExceptionMaxTimeSpanInSeconds = new TimeSpan(0, 0, ExceptionMaximum),
                                                                  ExceptionMinTimeSpanInSeconds = new TimeSpan(0, 0, ExceptionMinimum),
                                                                  IsStepValue = IsStep,
                                                                  AlternateExceptionDeviation = ExceptionDeviation / 4f,
                                                                  MeasurementTypeId = MeasurementTypeId,
                                                                  RunningAverageSeconds = 0
                                                              });
                }

                // The cast throws InvalidCastException if something other than an
                // IExceptionDeviation was stored under this key.
                return (IExceptionDeviation) GetAttribute("EXCEPTIONDEVIATIONSETTING");
            }
            set { SetAttribute("EXCEPTIONDEVIATIONSETTING", value); }
        }

        public Guid Id { get; set; }
        public Guid MeasurementTypeId { get; set; }
        public string Path { get; set; }

        public string SetpointTagName { get; set; }
        public string InstrumentTagName { get; set; }

        public string ChannelType { get; set; }

        /// <summary>
        /// Derived each time, never stored: zero 5 and span 50 give 55, and with neither key set it
        /// is 0 + 100 = 100.
        /// </summary>
        public float Maximum => Zero + Span;

        /// <summary>
        /// Fixed export values; the setters discard their input so these columns never change.
        /// </summary>
        public string Selected { get => "x"; set {} }
        public string NewName { get => ""; set {} }
        public string ObjectType { get => "PIPoint"; set {} }
        public string Description
        {
            get
            {
                var v = GetAttribute("descriptor");
                if (v != null) return v.ToString();

                return string.Empty;
            }
            set { SetAttribute("descriptor", value); }
        }

        public string PointSecurity
        {
            get
            {
                var v = GetAttribute("ptsecurity");
                if (v != null) return v.ToString();

                return string.Empty;
            }
            set { SetAttribute("ptsecurity", value); }
        }

        public string DataSecurity
        {
            get
            {
                var v = GetAttribute("datasecurity");
                if (v != null) return v.ToString();

                return string.Empty;
            }
            set { SetAttribute("datasecurity", value); }
        }

        public string EngineeringUnits
        {
            get
            {
                var v = GetAttribute("engunits");
                if (v != null) return v.ToString();

                return string.Empty;
            }
            set { SetAttribute("engunits", value); }

        }

        public float Span
        {
            get
            {
                var v = GetAttribute("span");
                // Convert.ToSingle accepts numbers and numeric strings, so a stored "50" still
                // yields 50f.
                if (v != null) return Convert.ToSingle(v);

                return SpanDefault;
            }
            set { SetAttribute("span", value); }
        }

        public float Zero
        {
            get
            {
                var v = GetAttribute("zero");
                if (v != null) return Convert.ToSingle(v);

                return 0;
            }
            set { SetAttribute("zero", value); }
        }

        public float CompressionDeviation
        {
            get
            {
                var v = GetAttribute("compdev");
                if (v != null) return Convert.ToSingle(v);

                return 0;
            }

            set { SetAttribute("compdev", value); }
        }

        public float ExceptionDeviation
        {
            get
            {
                var v = GetAttribute("excdev");
                if (v != null) return Convert.ToSingle(v);

                return 0;
            }

            set { SetAttribute("excdev", value); }
        }

        public string Source
        {
            get
            {
                var v = GetAttribute("pointsource");
                if (v != null) return v.ToString();

                return string.Empty;
            }

            set { SetAttribute("pointsource", value); }
        }

        public int IsCompressing
        {
            get
            {
                var v = GetAttribute("compressing");
                // Stored values go through Convert.ToInt16, so anything outside the short range
                // throws OverflowException; an absent key gives 1.
                return v != null ? Convert.ToInt16(v) : 1;
            }

            set { SetAttribute("compressing", value); }
        }

        public int IsArchiving
        {
            get
            {
                var v = GetAttribute("archiving");
                return v != null ? Convert.ToInt16(v) : 1;
            }

            set { SetAttribute("archiving", value); }
        }


        public bool IsStep
        {
            get
            {
                var v = GetAttribute("step");
                // An absent key means false; a present value is converted with Convert.ToBoolean.
                return v != null && Convert.ToBoolean(v);
            }

            set { SetAttribute("step", value); }
        }

        public int Shutdown
        {
            get
            {
                var v = GetAttribute("shutdown");
                if (v != null) return Convert.ToInt32(v);

                return 0;
            }

            set { SetAttribute("shutdown", value); }
        }

        public int CompressionMaximum
        {
            get
            {
                var v = GetAttribute("compmax");
                if (v != null) return Convert.ToInt32(v);

                return 3600;
            }

            set { SetAttribute("compmax", value); }
        }

        public int ExceptionMaximum
        {
            get
            {
                var v = GetAttribute("excmax");
                if (v != null) return Convert.ToInt32(v);

                // This 60-second default also becomes the max time span of a lazily built
                // exception setting.
                return 60;
            }

            set { SetAttribute("excmax", value); }
        }

        public int ExceptionMinimum
        {
            get
            {
                var v = GetAttribute("excmin");
                if (v != null) return Convert.ToInt32(v);

                return 0;
            }

            set { SetAttribute("excmin", value); }
        }

        public SetpointPointType PointType
        {
            get
            {
                var v = GetAttribute("pointtype");
                // A direct unboxing cast rather than a conversion, so a stored string or unrelated
                // type throws InvalidCastException.
                if (v != null) return (SetpointPointType)v;

                return SetpointPointType.Float32;
            }

            set { SetAttribute("pointtype", value); }
        }

        public string InstrumentTag
        {
            get
            {
                var v = GetAttribute("instrumenttag");
                if (v != null) return v.ToString();

                return string.Empty;
            }

            set { SetAttribute("instrumenttag", value); }
        }

        public int AdapterAverageInSeconds
        {
            get
            {
                // Kept under the generic userint1 key; the write map gives this property no
                // column.
                var v = GetAttribute("userint1");
                if (v != null) return Convert.ToInt32(v);

                return 0;
            }

            set { SetAttribute("userint1", value); }
        }

        public float AdapterTransientExceptionDeviation
        {
            get
            {
                var v = GetAttribute("userreal1");
                if (v != null) return Convert.ToSingle(v);

                return 0;
            }

            set { SetAttribute("userreal1", value); }
        }

        /// <summary>
        /// A plain auto-property, held outside the attribute dictionary and not written to CSV.
        /// </summary>
        public int RowNumber { get; set; }
        #endregion

        /// <summary>
        /// Returns the live dictionary, so changes made through it show up in the properties and
        /// the reverse.
        /// </summary>
        public IDictionary<string, object> GetAttributes()
        {
            return attributes;
        }
    }

    [UsedImplicitly]
    public sealed class SetpointTagInformationWriteMap : ClassMap<SetpointTagInformation>
    {
        /// <summary>
        /// Columns are written in the order mapped here; Id, MeasurementTypeId, InstrumentTagName,
        /// Maximum, RowNumber and the adapter and exception-setting properties get no column.
        /// </summary>
        public SetpointTagInformationWriteMap()
        {
            Map(m => m.Selected, true).Name("Selected(x)");
            // Only the path and channel-type headers pass through Translate; the other headers are
            // fixed attribute names.
            Map(m => m.Path, true).Name("PITagSubstitutionHeader_ChannelPath".Translate());
            Map(m => m.ChannelType, true).Name("PITagSubstitutionHeader_ChannelType".Translate());
            Map(m => m.SetpointTagName, true).Name("Name");
            Map(m => m.NewName, true).Name("NewName");
            Map(m => m.InstrumentTag, true).Name("instrumenttag");
            Map(m => m.ObjectType, true).Name("ObjectType");
            Map(m => m.Source, true).Name("pointsource");
            Map(m => m.Description, true).Name("Description");
            Map(m => m.EngineeringUnits, true).Name("engunits");
            Map(m => m.Span, true).Name("span");
            Map(m => m.Zero, true).Name("zero");
            Map(m => m.CompressionDeviation, true).Name("compdev");
            Map(m => m.ExceptionDeviation, true).Name("excdev");
            Map(m => m.IsCompressing, true).Name("compressing");
            Map(m => m.IsArchiving, true).Name("archiving");
            Map(m => m.IsStep, true).Name("step");
            Map(m => m.Shutdown, true).Name("shutdown");
            Map(m => m.CompressionMaximum, true).Name("compmax");
            Map(m => m.ExceptionMaximum, true).Name("excmax");
            Map(m => m.ExceptionMinimum, true).Name("excmin");
            Map(m => m.PointType, true).Name("pointtype");
        }
    }
}
