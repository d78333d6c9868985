/*
 * Builds and checks the editable attributes of one bandpass channel cut from a waveform.
 * CreateAssetAttributes derives default low and high bounds from the waveform tuple and a centre
 * frequency. It fills one shared list with six attributes and keeps the tuple and property map for
 * later calls. AttachAttributeChangeNotification hooks each item of a record, so edits to writable
 * attributes reach Validate. Validate checks names against the provider's attributes on the
 * parent, and checks the two bounds against limits from the kept tuple. CreateAssetAttributes must
 * run before a numeric attribute is validated, because Validate looks the bounds up in that list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Normevex.Core.Client;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Setpoint.Core;
using StringExtensions = Normevex.Core.Extensions.StringExtensions;
using static Normevex.Core.Domain.Unit;

namespace Normevex.Client.CMS.ViewModels
{
    public class BandpassAttributesViewModel : ViewModel
    {
        public const string AttributesVMName = "BandpassAttributes";

        /// <summary>
        /// Translation key for a format string whose placeholder Validate fills with the forbidden
        /// characters joined by spaces.
        /// </summary>
        public const string BandpassInvalidAttributeNameError =
            "BandpassInvalidAttributehNameError";

        public const string BandpassDuplicateAttributeNameError =
            "BandpassDuplicateAttributeNameError";

        /// <summary>
        /// Translation keys for the bound errors. The bandwidth, upper and lower ones are formatted
        /// with a limit value and the unit's display name; the frequency one is used as it is.
        /// </summary>
        public const string BandpassFrequencyError = "BandpassFrequencyError";
        public const string BandpassBandwidthError = "BandpassBandwidthError";
        public const string BandpassUpperBoundError = "BandpassUpperBoundError";
        public const string BandpassLowerBoundError = "BandpassLowerBoundError";

        /// <summary>
        /// Source of the attributes already on a channel or parent, used both for the unique
        /// default name and for the duplicate-name check.
        /// </summary>
        private readonly IProvider attributeProvider;
        /// <summary>
        /// A single list reused by every CreateAssetAttributes call and returned by reference, so a
        /// new call clears and refills a list a caller may still hold.
        /// </summary>
        private readonly List<AssetAttribute> attributes = new List<AssetAttribute>();
        /// <summary>
        /// Replaced when a map is passed to CreateAssetAttributes, and then used by Validate to
        /// find the bound attributes under the same mapped names.
        /// </summary>
        private PropertyMap propertyMap = new PropertyMap(CultureInfo.CurrentCulture);
        /// <summary>
        /// Waveform tuple from the last CreateAssetAttributes call; Validate reads its unit and its
        /// second and third values as limits.
        /// </summary>
        private (string, double, double, Unit) currentWaveformInfo;
        /// <summary>
        /// Characters that make a name invalid; Validate tests the name with its spaces removed.
        /// </summary>
        public static readonly char[] InvalidAttributeName = {
            '*', '`', '\'', '"', ';', '[', ']', '{', '}', '\\', '?', '|'
        };

        /// <summary>
        /// Name, low bound, unit, high bound, unit; for example name Band, bounds 9.25 and 10.75
        /// and unit name u give Band (9.25 u - 10.75 u).
        /// </summary>
        public const string BandpassDisplayNaming = "{0} ({1} {2} - {3} {4})";

        /// <summary>
        /// Property map key of the default bandpass name: the spectral band its parent holds.
        /// </summary>
        public const string BandpassParentsName = PropertyMap.SpectralBandProperty;
        public BandpassAttributesViewModel(IProvider attributeProvider)
        {
            NameId = AttributesVMName;
            this.attributeProvider = attributeProvider;
        }

        protected override void LoadData()
        {
        }

        protected override void ClearData()
        {
        }

        public List<AssetAttribute> CreateAssetAttributes(in Guid<IAsset> channelId,
            string defaultName, (string, double, double, Unit) waveformInfo, double centerFreq,
            bool isIntegrated, SubUnits subUnit,
            PropertyMap usedPropertyMap = null)
        {
            // A passed map replaces the kept one for this call and for later Validate calls; null
            // keeps the current map.
            propertyMap = usedPropertyMap ?? propertyMap;
            attributes.Clear();

            currentWaveformInfo = waveformInfo;

            // For the CPMId unit the centre is divided by 60, as ConvertCpmToHz does, so it sits
            // on the scale of the tuple limits; the bounds are multiplied back by 60 before they
            // are stored.
            if (waveformInfo.Item4.Id == CPMId)
            {
                centerFreq /= 60;
            }

            // The band is three times the third tuple value wide and starts 1.5 times that value
            // below centre, but not below twice it. Example: third value 0.5 and centre 10 give
            // range 1.5, start max(9.25, 1.0) = 9.25 and end 10.75; centre 600 in CPM gives the
            // same and is stored as 555 and 645.
            var displayRange = waveformInfo.Item3 * 3;
            var startPoint = Math.Max(centerFreq - (1.5 * waveformInfo.Item3),
                2 * waveformInfo.Item3);
            var endPoint = startPoint + displayRange;

            // A band that would pass the second tuple value slides down to end there: with that
            // value at 100 and centre 99.5, end 100.25 becomes 100 and start becomes 98.5.
            if (endPoint > waveformInfo.Item2)
            {
                endPoint = waveformInfo.Item2;
                startPoint = endPoint - displayRange;
            }

            // The name is the mapped path, or the raw key when GetMappedPath returns the no-entry
            // sentinel text. The bound attributes use the same lookup, which Validate repeats to
            // find them.
            var referencedWaveformAttribute = new AssetAttribute()
            {
                Id = channelId,
                Name = (propertyMap.GetMappedPath("BandpassWaveformProperty") !=
                        "! No Entry, go back to start!")
                    ? propertyMap.GetMappedPath("BandpassWaveformProperty")
                    : "BandpassWaveformProperty",
                ParentId = channelId,
                IsReadOnly = true,
                IsTrendable = false,
            };
            referencedWaveformAttribute.SetValue(waveformInfo.Item1);

            // Editable low bound whose UOM is the unit name, so its value is stored in that unit
            // and not in Hz.
            var bpLowAttribute = new AssetAttribute()
            {
                Id = channelId,
                Name = (propertyMap.GetMappedPath("BpLowFrequencyProperty") !=
                    "! No Entry, go back to start!")
                    ? propertyMap.GetMappedPath("BpLowFrequencyProperty")
                    : "BpLowFrequencyProperty",
                ParentId = channelId,
                IsReadOnly = false,
                IsTrendable = false,
                UOM = waveformInfo.Item4.Name,
            };

            if (waveformInfo.Item4.Id == CPMId)
            {
                startPoint *= 60;
            }

            // Rounding to two places comes after the CPM conversion, so the stored value and the
            // generated name show the same figure.
            startPoint = Math.Round(startPoint, 2);
            bpLowAttribute.SetValue(startPoint);

            var bpHighAttribute = new AssetAttribute()
            {
                Id = channelId,
                Name = (propertyMap.GetMappedPath("BpHighFrequencyProperty") !=
                        "! No Entry, go back to start!")
                    ? propertyMap.GetMappedPath("BpHighFrequencyProperty")
                    : "BpHighFrequencyProperty",
                ParentId = channelId,
                IsReadOnly = false,
                IsTrendable = false,
                UOM = waveformInfo.Item4.Name,
            };

            if (waveformInfo.Item4.Id == CPMId)
            {
                endPoint *= 60;
            }

            endPoint = Math.Round(endPoint, 2);
            bpHighAttribute.SetValue(endPoint);

            // The integration flag and the sub-unit are read-only, so OnChange never sends them to
            // Validate.
            var bpIsIntegratedAttribute = new AssetAttribute()
            {
                Id = channelId,
                Name = (propertyMap.GetMappedPath("BpIsIntegratedProperty") !=
                        "! No Entry, go back to start!")
                    ? propertyMap.GetMappedPath("BpIsIntegratedProperty")
                    : "BpIsIntegratedProperty",
                ParentId = channelId,
                IsReadOnly = true,
                IsTrendable = false,
            };
            bpIsIntegratedAttribute.SetValue(isIntegrated);

            var bpSubUnitAttribute = new AssetAttribute()
            {
                Id = channelId,
                Name = (propertyMap.GetMappedPath("BpSubunitProperty") !=
                        "! No Entry, go back to start!")
                    ? propertyMap.GetMappedPath("BpSubunitProperty")
                    : "BpSubunitProperty",
                ParentId = channelId,
                IsReadOnly = true,
                IsTrendable = false,
            };
            bpSubUnitAttribute.SetValue(subUnit);

            // The only trendable attribute, named with Strings.Name rather than through the
            // property map.
            var bpNameAttribute = new AssetAttribute
            {
                Id = channelId,
                Name = Strings.Name,
                ParentId = channelId,
                IsReadOnly = false,
                IsTrendable = true,
                CategoryStrings = "Setpoint.Category.Attribute.Bandpass"
            };
            // The name is built from the rounded bounds in display units and made unique against
            // the channel's existing attributes.
            bpNameAttribute.SetValue(CreateUniqueBandpassName(defaultName,
                in channelId, startPoint, endPoint, waveformInfo.Item4.Name));

            // Order of the returned list: name, waveform, low, high, integration flag, sub-unit.
            attributes.Add(bpNameAttribute);
            attributes.Add(referencedWaveformAttribute);
            attributes.Add(bpLowAttribute);
            attributes.Add(bpHighAttribute);
            attributes.Add(bpIsIntegratedAttribute);
            attributes.Add(bpSubUnitAttribute);
            return attributes;
        }

        /// <summary>
        /// Returns the same list instance that CreateAssetAttributes fills, not a copy.
        /// </summary>
        public IList<AssetAttribute> GetBpAssetAttributes()
        {
            return attributes;
        }

        /// <summary>
        /// The foreach casts each item to Record, so an item of any other type throws
        /// InvalidCastException.
        /// </summary>
        public void AttachAttributeChangeNotification(Record record)
        {
            foreach (Record item in record.GetItems())
            {
                item.PropertyChanged += OnChange;
            }
        }

        /// <summary>
        /// Ignores selection changes, read-only attributes and senders that are not AssetAttribute;
        /// any other property change revalidates the attribute.
        /// </summary>
        private void OnChange(Object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName != "IsSelected")
            {
                if (sender is AssetAttribute attribute && !attribute.IsReadOnly)
                {
                    Validate(attribute);
                }
            }
        }

        /// <summary>
        /// Validates string attributes as names and double attributes as the bandpass bounds,
        /// setting Error and IsInvalid. It raises the Validate notification in every case,
        /// including other data types.
        /// </summary>
        public void Validate(AssetAttribute attribute)
        {
            if (attribute.DataType == DataType.String)
            {
                // Spaces are stripped only for the forbidden-character test; the duplicate test
                // below compares the unstripped value.
                string newAttributeValue = attribute.StringValue.Replace(" ", String.Empty);
                string errorMessage = (newAttributeValue.Any(ch =>
                    InvalidAttributeName.Contains(ch)))
                    ? String.Format(BandpassInvalidAttributeNameError.Translate(),
                        String.Join(" ", InvalidAttributeName))
                    : String.Empty;
                // Duplicates are sought by Name among the provider's attributes for the parent,
                // and a null list skips the test. Both messages can be joined into one error.
                IList<AssetAttribute> attributes =
                    attributeProvider.GetAttributes(attribute.ParentId);

                if (attributes != null && attributes.Any(x => x.Name == attribute.StringValue))
                {
                    errorMessage += BandpassDuplicateAttributeNameError.Translate();
                }

                attribute.Error = errorMessage;
                attribute.IsInvalid = attribute.Error != String.Empty;
            }
            else if (attribute.DataType == DataType.Double)
            {
                // Both bounds are found by name in the list from CreateAssetAttributes. First
                // throws if either is missing, so a double can be validated only after that call,
                // under the same property map.
                string high = (propertyMap.GetMappedPath("BpHighFrequencyProperty") !=
                               "! No Entry, go back to start!")
                    ? propertyMap.GetMappedPath("BpHighFrequencyProperty")
                    : "BpHighFrequencyProperty";
                AssetAttribute bpHighAttribute =
                    attributes.First(x => x.Name == high);
                string low = (propertyMap.GetMappedPath("BpLowFrequencyProperty") !=
                              "! No Entry, go back to start!")
                    ? propertyMap.GetMappedPath("BpLowFrequencyProperty")
                    : "BpLowFrequencyProperty";
                AssetAttribute bpLowAttribute =
                    attributes.First(x => x.Name == low);
                Unit unitType = currentWaveformInfo.Item4;
                double bpLow = bpLowAttribute.DoubleValue;
                double bpHigh = bpHighAttribute.DoubleValue;

                // CPM bounds are converted to Hz to compare with the tuple limits; the limits are
                // converted back to CPM only for the messages.
                if (unitType.Id == CPMId)
                {
                    bpLow = ConvertCpmToHz(bpLow);
                    bpHigh = ConvertCpmToHz(bpHigh);
                }

                // The high bound is checked in order: it must be above low, then its width must
                // reach three times the third tuple value. With that value at 0.5 the minimum is
                // 1.5, so low 9.25 and high 10.5 (width 1.25) fails.
                var minBandwidth = Math.Round(currentWaveformInfo.Item3 * 3, 2);

                var highLowError = (bpHigh <= bpLow)
                    ? BandpassFrequencyError.Translate()
                    : (Math.Round(bpHigh - bpLow, 2) < minBandwidth)
                        ? String.Format((BandpassBandwidthError
                                .Translate()), (unitType.Id != CPMId)
                                ? minBandwidth
                                : ConvertHzToCpm(minBandwidth),
                            unitType.DisplayName)
                        : String.Empty;

                // The upper limit, the second tuple value, is checked only when the first two
                // tests pass, so the high bound carries at most one message.
                if (highLowError == string.Empty)
                {
                    var maxHigh = Math.Round(currentWaveformInfo.Item2, 2);

                    highLowError = (bpHigh > maxHigh)
                        ? string.Format((BandpassUpperBoundError
                                .Translate()), (unitType.Id != CPMId)
                                ? maxHigh
                                : ConvertHzToCpm(maxHigh),
                            unitType.DisplayName)
                        : String.Empty;
                }

                // The low bound's only test is against twice the third tuple value, for example
                // 1.0 for 0.5, and it runs apart from the high checks.
                var minLow = Math.Round(currentWaveformInfo.Item3 * 2, 2);
                var lowError = (bpLow < minLow)
                    ? String.Format((BandpassLowerBoundError.Translate()),
                        (unitType.Id != CPMId)
                            ? minLow
                            : ConvertHzToCpm(minLow),
                        unitType.DisplayName)
                    : String.Empty;

                // Both bounds are rewritten on each double edit, so fixing one bound clears a
                // stale error left on the other.
                bpHighAttribute.Error = highLowError;
                bpHighAttribute.IsInvalid = highLowError != String.Empty;
                bpLowAttribute.Error = lowError;
                bpLowAttribute.IsInvalid = lowError != String.Empty;
            }

            Notify("Validate");
        }

        /// <summary>
        /// Cycles per minute to Hz: 600 becomes 10.
        /// </summary>
        private static double ConvertCpmToHz(double cpmVal)
        {
            return cpmVal / 60;
        }


        /// <summary>
        /// Hz to cycles per minute: 1.5 becomes 90.
        /// </summary>
        private static double ConvertHzToCpm(double hzVal)
        {
            return hzVal * 60;
        }

        public IProvider GetProvider()
        {
            return attributeProvider;
        }

        /// <summary>
        /// Create a name that is unique to the channel it is being attached to. This will allow
        /// users to create multiple channels on the same waveform without needing to worry too much
        /// about making the names unique.
        /// </summary>
        /// <param name="defaultName">Default name for bandpass value.</param>
        /// <param name="channelId">Id of channel that this value will be attached to.</param>
        /// <param name="lowFreq">Lower frequency bound.</param>
        /// <param name="highFreq">Upper frequency bound.</param>
        /// <param name="unit">Unit for bounds.</param>
        /// <returns>returns a unique name for the bandpass channel.</returns>
        private string CreateUniqueBandpassName(string defaultName, in Guid<IAsset> channelId,
            double lowFreq, double highFreq, string unit)
        {
            IList<AssetAttribute> existingAttributes =
                attributeProvider.GetAttributes(channelId);
            string finalName = defaultName;
            // The bounds are formatted with the current culture, because no format provider is
            // given.
            string displayName =
                String.Format(BandpassDisplayNaming, finalName, lowFreq, unit, highFreq, unit);
            var counter = 0;

            if (existingAttributes != null)
            {
                // The counter is added to the name before the range: if Band (…) is taken, Band1
                // (…) and then Band2 (…) are tried, until no existing attribute has that name. A
                // null list returns the first candidate.
                while (existingAttributes.Any(x => x.Name == displayName))
                {
                    ++counter;
                    finalName = defaultName + counter.ToString();
                    displayName = string.Format(BandpassDisplayNaming , finalName , lowFreq , unit ,
                        highFreq , unit);
                }
            }

            return displayName;
        }
    }
}
