/*
 * Resolves how an asset attribute should be displayed: its preferred unit of measure, the scale
 * types it can be plotted on, and a few numeric display settings. Subclasses supply asset
 * attribute reads and preference gating through the abstract hooks. Units, unit sets and
 * measurement types are looked up in the template store, while scale types and preference records
 * come from the preferences store. GetPreferred is the public entry and dispatches on
 * PreferenceType; the unit and scale paths both run through GetPreferenceScale, which builds a
 * candidate scale list from the asset's attributes and then narrows it by measurement type. Static
 * helpers trim attribute lists and mapped query values independently of that flow.
 */
using Normevex.Core.Domain.Reports;
using System;
using System.Collections.Generic;
using System.Linq;
using CsvHelper.Configuration.Attributes;
using Setpoint.Core.Domain;
using Setpoint.Core.Service.Adapter;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.Reports;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using CMS = Normevex.Core.Domain.CMS;

namespace Normevex.CoreDisplay.Services
{
    /// <summary>
    /// Preferences for UI and Startup data Fetch
    /// </summary>
    public abstract class ProviderPreferences
    {
        /// <summary>
        /// Store for storing preferences
        /// </summary>
        protected readonly IStore PreferencesStore;

        /// <summary>
        /// Store for setpoint templates
        /// </summary>
        private readonly IStore templateStore;

        #region abstract functions/properties

        /// <summary>
        /// Gets the attribute to use.
        /// </summary>
        /// <param name="assetId">The element identifier.</param>
        /// <param name="attribute">The attribute.</param>
        /// <returns></returns>
        protected abstract string GetAttributeToUse(in Normevex.Core.Model.Guid<IAsset> assetId, string attribute);

        /// <summary>
        /// Determines whether this instance can get preferred.
        /// </summary>
        /// <returns>
        ///   <c>true</c> if this instance can get preferred; otherwise, <c>false</c>.
        /// </returns>
        protected abstract bool CanGetPreferred();

        /// <summary>
        /// Gets the preferred element.
        /// </summary>
        /// <param name="assetId">The element identifier.</param>
        /// <returns></returns>
        protected abstract CMS.Location GetPreferredElement(in Normevex.Core.Model.Guid<IAsset> assetId);

        /// <summary>
        /// Gets a value indicating whether [preference dependent].
        /// </summary>
        /// <param name="attribute">The attribute.</param>
        /// <returns>
        ///   <c>true</c> if [preference dependent]; otherwise, <c>false</c>.
        /// </returns>
        protected abstract bool GetIsPreferenceDependent(string attribute);

        /// <summary>
        /// Gets the asset attribute.
        /// </summary>
        /// <param name="assetId">The asset identifier.</param>
        /// <param name="attribute">The attribute.</param>
        /// <returns></returns>
        protected abstract AssetAttribute GetAssetAttribute(in Normevex.Core.Model.Guid<IAsset> assetId, string attribute);

        /// <summary>
        /// Gets the UOM for asset attribute.
        /// </summary>
        /// <param name="assetId">The asset identifier.</param>
        /// <param name="attribute">The attribute.</param>
        /// <returns></returns>
        protected abstract string GetUomForAssetAttribute(in Normevex.Core.Model.Guid<IAsset> assetId, string attribute);

        /// <summary>
        /// Gets the uom abbreviation for asset attribute.
        /// </summary>
        /// <param name="assetId">The asset identifier.</param>
        /// <param name="attribute">The attribute.</param>
        /// <returns></returns>
        protected abstract string GetUomAbbreviationForAssetAttribute(in Normevex.Core.Model.Guid<IAsset> assetId, string attribute);

        /// <summary>
        /// Gets the server time in UTC.
        /// </summary>
        /// <returns></returns>
        public abstract DateTime GetServerTimeUniversal();
        #endregion

        #region protected functions

        /// <summary>
        /// Initializes a new instance of the <see cref="ProviderPreferences"/> class.
        /// </summary>
        /// <param name="preferencesStore">Store for preferences</param>
        /// <param name="templateStore">Store for setpoint templates</param>
        protected ProviderPreferences(IStore preferencesStore, IStore templateStore)
        {
            // Both stores are kept for the object's lifetime and queried again on each lookup; no
            // results are cached between calls.
            this.PreferencesStore = preferencesStore;
            this.templateStore = templateStore;
        }

        /// <summary>
        /// Gets the measurement unit.
        /// </summary>
        /// <param name="assetId">The element identifier.</param>
        /// <returns></returns>
        private Unit GetMeasurementUnit(in Normevex.Core.Model.Guid<IAsset> assetId)
        {
            // Reads the asset's "Measurement Unit Id" attribute and resolves it against every unit
            // in the template store. A missing attribute yields null; an attribute with no text
            // leaves unitId at Guid.Empty before the search.
            AssetAttribute assetAttribute = GetAssetAttribute(assetId, "Measurement Unit Id");
            if (assetAttribute == null)
            {
                return null;
            }
            Guid unitId = Guid.Empty;
            if (assetAttribute.StringValue.IsNotNullOrEmpty())
            {
                // new Guid(string) throws FormatException when the stored text is not a valid
                // GUID, so a malformed attribute stops the whole preference lookup.
                unitId = new Guid(assetAttribute.StringValue);
            }

            // The full unit set is materialised before searching, and the first unit with a
            // matching Id wins.
            List<Unit> units = this.templateStore.All(new Unit()).ToList();

            return units.FirstOrDefault(u => u.Id == unitId);
        }

        /// <summary>
        /// Gets the units from attribute.
        /// </summary>
        /// <param name="assetId">The asset identifier.</param>
        /// <param name="attribute">The attribute.</param>
        /// <returns></returns>
        private Unit GetDefaultUnit(in Normevex.Core.Model.Guid<IAsset> assetId, string attribute)
        {
            // Derives a unit from the attribute's UOM text alone, with no scale involved. Without
            // UOM text the result is null. The abbreviation is fetched only after that check and
            // is passed along even when empty.
            string uom = GetUomForAssetAttribute(assetId, attribute);
            if (uom.IsNullOrEmpty())
            {
                return null;
            }
            string uomAbbr = GetUomAbbreviationForAssetAttribute(assetId, attribute);
            // The name and abbreviation are cast to TranslatedText and matched against setpoint
            // units in the template store; the unit path in GetPreferredUnitOfMeasure passes a
            // scale unit's name and description in the same two positions.
            Unit retVal = CoreConfigurationHelper.GetSetpointUnit((TranslatedText)uom, (TranslatedText)uomAbbr, this.templateStore);

            if (retVal == null)
            {
                // A failed match is logged but not thrown; callers receive null and fall back to
                // other sources.
                Log.AtWarning($"found no equivalent Setpoint unit for {uom} ({uomAbbr})");
            }

            return retVal;
        }

        /// <summary>
        /// Gets the scale identifier attribute value.
        /// </summary>
        /// <param name="assetId">The asset identifier.</param>
        /// <returns></returns>
        private Guid GetScaleIdAttributeValue(in Normevex.Core.Model.Guid<IAsset> assetId)
        {
            // Guid.Empty is the "no scale id" result here; GetPreferenceScale only uses the value
            // when it differs from Guid.Empty.
            AssetAttribute assetAttribute = GetAssetAttribute(assetId, "Scale Id");
            if (assetAttribute != null && assetAttribute.StringValue.IsNotNullOrEmpty())
            {
                return new Guid(assetAttribute.StringValue);
            }
            return Guid.Empty;
        }

        /// <summary>
        /// Gets the subunit value.
        /// </summary>
        /// <param name="assetId">The asset identifier.</param>
        /// <param name="measurementPropertySubunit">The measurement property subunit.</param>
        /// <returns></returns>
        protected SubUnits GetSubUnitValue(in Normevex.Core.Model.Guid<IAsset> assetId, string measurementPropertySubunit)
        {
            // A missing attribute counts as SubUnits.None. Otherwise the stored enum number goes
            // through Convert.ToInt16, which throws OverflowException for values outside the
            // 16-bit range, before the cast to SubUnits.
            AssetAttribute assetAttribute = GetAssetAttribute(assetId, measurementPropertySubunit);

            if (assetAttribute == null)
            {
                return SubUnits.None;
            }

            return (SubUnits)Convert.ToInt16(assetAttribute.EnumIntValue);
        }

        /// <summary>
        /// A missing "Is Integrated" attribute counts as not integrated. The flag chooses between a
        /// measurement type's IntegratedScaleId and its ScaleId.
        /// </summary>
        private bool GetMeasurementIsIntegratedAttributeValue(in Normevex.Core.Model.Guid<IAsset> assetId)
        {
            AssetAttribute assetAttribute =
                GetAssetAttribute(assetId, "Is Integrated");

            return assetAttribute == null ? false : assetAttribute.BoolValue;
        }

        /// <summary>
        /// Gets the measurement type scale id from element attribute.
        /// </summary>
        /// <param name="assetId">The element identifier.</param>
        /// <returns></returns>
        private Guid GetMeasurementTypeAttributeValue(in Normevex.Core.Model.Guid<IAsset> assetId)
        {
            // Returns Guid.Empty when the attribute is missing or blank, which makes the
            // measurement type lookup in GetScaleTypeFromMeasurementType search for a type with an
            // empty Id.
            AssetAttribute assetAttribute = GetAssetAttribute(assetId, "Measurement Type Id");
            if (assetAttribute != null && assetAttribute.StringValue.IsNotNullOrEmpty())
            {
                return new Guid(assetAttribute.StringValue);
            }
            return Guid.Empty;
        }
        #endregion

        #region private functions

        /// <summary>
        /// Gets the preferred UnitOfMeasure.
        /// </summary>
        /// <param name="assetId">The asset identifier.</param>
        /// <param name="attribute">The attribute.</param>
        /// <returns></returns>
        protected Unit GetPreferredUnitOfMeasure(in Normevex.Core.Model.Guid<IAsset> assetId, string attribute)
        {
            // The unit is resolved in order: the CanGetPreferred gate, then the subclass's
            // attribute mapping, then the preferred scale list, and finally the UOM text. A null
            // return means "no preferred unit". GetPreferredScale calls this method too, so the
            // scale lookups below run once more on that path.
            if (!this.CanGetPreferred())
            {
                return null;
            }
            // An empty mapped name or "Status" returns null at once.
            string attributeToUse = GetAttributeToUse(assetId, attribute);
            if (attributeToUse.IsNullOrEmpty() || attributeToUse == "Status")
            {
                return null;
            }
            else if (attributeToUse == "Scale Factor")
            {
                // For "Scale Factor" the scale lookups are skipped. The UOM text is read for the
                // caller's original attribute, not for the mapped name.
                return GetDefaultUnit(assetId, attribute);
            }

            // Only the first scale type of the resolved list matters. An empty list falls back to
            // the UOM text, the same as the "Scale Factor" case.
            IList<ScaleType> scaleTypes = this.GetPreferenceScale(assetId, attributeToUse);

            ScaleType preferenceScaleType = scaleTypes.FirstOrDefault();

            if (preferenceScaleType == null)
            {
                return GetDefaultUnit(assetId, attribute);
            }

            // The scale's unit name and description are translated and matched to a setpoint unit.
            // A null result here is not followed by the UOM fallback.
            return CoreConfigurationHelper.GetSetpointUnit((TranslatedText)preferenceScaleType.Unit.Name.TranslateGeneratedString(), (TranslatedText)preferenceScaleType.Unit.Description.TranslateGeneratedString(), this.templateStore);
        }

        /// <summary>
        /// Gets the preferred scale.
        /// </summary>
        /// <param name="assetId">The asset identifier.</param>
        /// <param name="attribute">The attribute.</param>
        /// <returns></returns>
        private IList<ScaleType> GetPreferredScale(in Normevex.Core.Model.Guid<IAsset> assetId, string attribute)
        {
            // A null return means preferences are unavailable, which callers must tell apart from
            // an empty list. Without a preferred element, every scale type in the preferences
            // store is returned unfiltered.
            if (!this.CanGetPreferred())
            {
                return null;
            }

            CMS.Location element = this.GetPreferredElement(assetId);
            if (element == null)
            {
                return this.PreferencesStore.All(new ScaleType()).ToList();
            }

            // Scale resolution runs here, and again inside GetPreferredUnitOfMeasure when it picks
            // the unit. When no unit is found, the scale types are returned exactly as resolved.
            List<ScaleType> scaleTypes = this.GetPreferenceScale(assetId, attribute).ToList();
            Unit unit = GetPreferredUnitOfMeasure(assetId, attribute);

            if (unit == null)
            {
                return scaleTypes;
            }

            // Each resolved scale is rebuilt as a new ScaleType that is bound to the preferences
            // store and points at a copy of the preferred unit. Id, subunit, plot types and
            // UnitSetId are carried over, with defaults for null entries; every other property
            // keeps the ScaleType default. For example, three resolved scales give three rebuilt
            // scales that all share one unit Id.
            List<ScaleType> fakeScale = scaleTypes.Select(scaleType => new ScaleType
            {
                Id = scaleType?.Id ?? Guid.NewGuid(),
                UseActiveRecord = true,
                Store = this.PreferencesStore,
                UnitId = unit.Id,
                Unit = new Unit
                {
                    Id = unit.Id,
                    Name = unit.Name,
                    Description = unit.Description
                },
                SpectrumSubUnit = scaleType?.SpectrumSubUnit ?? default(SubUnits),
                PlotTypes = scaleType?.PlotTypes ?? PlotTypes.NoPlot,
                UnitSetId = scaleType?.UnitSetId ?? Guid.Empty
            }).ToList();

            // When a preferred unit exists but no scale was resolved, one synthetic entry with a
            // fresh Id and no plot type is added. Callers on this path therefore always get at
            // least one scale.
            if (!fakeScale.Any())
            {
                fakeScale.Add(new ScaleType
                {
                    Id = Guid.NewGuid(),
                    UseActiveRecord = true,
                    Store = this.PreferencesStore,
                    UnitId = unit.Id,
                    Unit = new Unit
                    {
                        Id = unit.Id,
                        Name = unit.Name,
                        Description = unit.Description
                    },
                    SpectrumSubUnit = default(SubUnits),
                    PlotTypes = PlotTypes.NoPlot
                });
            }

            return fakeScale;
        }

        /// <summary>
        /// Gets the scale types with attribute providing scale id.
        /// </summary>
        /// <param name="attribute">The attribute.</param>
        /// <returns></returns>
        private static Guid GetScaleIdForSpecificAttributes(string attribute)
        {
            // These attribute names are pinned to the position scale family and bypass the
            // unit-based search. The comparison is an exact, case-sensitive match. Any other name
            // returns Guid.Empty, meaning "no fixed scale".
            if (attribute == "ScaledData" || attribute == "Horizontal Bearing Clearance" || attribute == "Vertical Bearing Clearance")
            {
                return ScaleType.PositionId;
            }

            return Guid.Empty;
        }

        /// <summary>
        /// Gets the scale type from measurement type.
        /// </summary>
        /// <param name="assetId">The asset identifier.</param>
        /// <returns></returns>
        private ScaleType GetScaleTypeFromMeasurementType(in Normevex.Core.Model.Guid<IAsset> assetId)
        {
            // The three air gap measurement types go straight to the position scale family,
            // whatever their attributes say. Other types pick IntegratedScaleId or ScaleId by the
            // "Is Integrated" flag.
            Guid measurementTypeId = GetMeasurementTypeAttributeValue(assetId);
            if (measurementTypeId == CalculatedDescriptor.MinimumAirGapTypeId || measurementTypeId == CalculatedDescriptor.MaximumAirGapTypeId
                || measurementTypeId == CalculatedDescriptor.AverageAirGapTypeId)
            {
                return GetScaleTypesFromScaleId(ScaleType.PositionId).FirstOrDefault();
            }

            bool isIntegratedMeasurement = GetMeasurementIsIntegratedAttributeValue(assetId);
            // SingleOrDefault throws InvalidOperationException if the template store holds two
            // measurement types with the same Id. An unknown Id gives null, and this method then
            // returns null as well.
            MeasurementType type = this.templateStore.All(new MeasurementType()).SingleOrDefault(mt => mt.Id == measurementTypeId);

            if (type == null)
            {
                return null;
            }

            Guid scaleId = isIntegratedMeasurement ? type.IntegratedScaleId : type.ScaleId;

            // Only the first scale of the resolved family is returned, or null when the family is
            // empty.
            return GetScaleTypesFromScaleId(scaleId).FirstOrDefault();
        }

        /// <summary>
        /// Gets the scale type by measurement unit.
        /// </summary>
        /// <param name="assetId">The element id.</param>
        /// <param name="attribute">The attribute.</param>
        /// <returns></returns>
        private IList<ScaleType> GetScaleTypesFromMeasurementUnit(in Normevex.Core.Model.Guid<IAsset> assetId, string attribute)
        {
            // This fallback path uses the asset's "Measurement Unit Id" attribute rather than its
            // UOM text. Scales come from unit sets that contain the unit; when there are none,
            // GetUnknownScaleType supplies a match or a placeholder.
            Unit measurementUnit = this.GetMeasurementUnit(assetId);

            if (measurementUnit == null)
            {
                return new List<ScaleType>();
            }

            IList<ScaleType> scaleTypes = this.GetScaleTypesFromUnit(measurementUnit);

            if (!scaleTypes.Any())
            {
                return this.GetUnknownScaleType(assetId, attribute, measurementUnit);
            }

            return scaleTypes;
        }

        /// <summary>
        /// Gets the scale types from scale identifier.
        /// </summary>
        /// <param name="scaleTypeId">The scale unit set identifier.</param>
        /// <returns></returns>
        private IList<ScaleType> GetScaleTypesFromScaleId(Guid scaleTypeId)
        {
            // The given Id is first tried as a scale type Id. On a hit, the whole family sharing
            // that scale's UnitSetId is returned, including the scale itself. On a miss, the Id is
            // treated as a unit set Id. Guid.Empty short-circuits to an empty list before any
            // store read.
            IList<ScaleType> scaleTypes = new List<ScaleType>();

            if (scaleTypeId == Guid.Empty)
            {
                return scaleTypes;
            }
            ScaleType scaleType = this.PreferencesStore.All(new ScaleType()).FirstOrDefault(st => st.Id == scaleTypeId);

            if (scaleType != null)
            {
                scaleTypes = this.PreferencesStore.All(new ScaleType()).Where(st => st.UnitSetId == scaleType.UnitSetId).ToList();
            }
            else
            {
                scaleTypes = this.PreferencesStore.All(new ScaleType()).Where(st => st.UnitSetId == scaleTypeId).ToList();
            }

            return scaleTypes;
        }

        private static bool BelongsToUnitSet(Unit unit, UnitSet set)
        {
            // A set whose Units is null makes the nullable comparison false, so such a set owns no
            // unit.
            return set.Units?.Any(u => unit.Id == u.Id) == true;
        }

        private static List<ScaleType> GetScalesOwningUnit(Unit unit, List<ScaleType> scales)
        {
            // Scales without a UnitSet are skipped before membership is tested.
            return scales.Where(s => s.UnitSet != null && BelongsToUnitSet(unit, s.UnitSet)).ToList();
        }

        /// <summary>
        /// Gets scale type using unknown unit.
        /// </summary>
        /// <param name="assetId">The element id.</param>
        /// <param name="attribute">The attribute.</param>
        /// <param name="unit">The unit.</param>
        /// <returns></returns>
        private IList<ScaleType> GetUnknownScaleType(in Normevex.Core.Model.Guid<IAsset> assetId, string attribute, Unit unit)
        {
            // Finds scales whose unit set already contains the unit, even though the unit set
            // route found none. The list is narrowed by subunit when there is more than one match,
            // and a placeholder is created when there are none. Whenever unit is not null, the
            // result holds at least one entry.
            IList<ScaleType> measurementScales = new List<ScaleType>();

            if (unit == null)
            {
                return measurementScales;
            }

            // Only scales that carry their own Unit take part in the search.
            List<ScaleType> scales = this.PreferencesStore.All(new ScaleType()).Where(s => s.Unit != null).ToList();
            List<ScaleType> matchingUnits = GetScalesOwningUnit(unit, scales);

            if (matchingUnits.Count > 1)
            {
                // With several matches, the asset's "Subunit" attribute picks between variants. A
                // None subunit, or a preference-dependent attribute, selects scales flagged
                // UseNoneSubUnit. For example, if the subunit is set and the attribute is not
                // preference-dependent, only scales with UseNoneSubUnit false remain.
                SubUnits alertSubUnit = GetSubUnitValue(assetId, "Subunit");
                bool useNoneSubUnit = alertSubUnit == SubUnits.None || this.GetIsPreferenceDependent(attribute);
                measurementScales = matchingUnits.Where(scl => scl.UseNoneSubUnit == useNoneSubUnit).ToList();
            }
            else if (matchingUnits.Count == 1)
            {
                measurementScales = matchingUnits.ToList();
            }

            // This also runs when the subunit filter removed every match. The placeholder is
            // hidden, belongs to no unit set, is named after the unit, and is not attached to any
            // store.
            if (!measurementScales.Any())
            {
                measurementScales.Add(new ScaleType
                {
                    Id = Guid.NewGuid(),
                    UnitId = unit.Id,
                    Unit = unit,
                    UnitSetId = UnitSet.NoUnitSetId,
                    Name = unit.Name,
                    IsHidden = true
                });
            }

            return measurementScales;
        }

        /// <summary>
        /// Gets the scale unit set from unit.
        /// </summary>
        /// <param name="unit">The unit.</param>
        /// <returns></returns>
        private IList<ScaleType> GetScaleTypesFromUnit(Unit unit)
        {
            // Unit sets come from the template store and scale types from the preferences store,
            // joined on UnitSetId. Every scale type is tested against the whole list of matching
            // sets.
            if (unit == null)
            {
                return new List<ScaleType>();
            }

            List<UnitSet> unitSets = this.templateStore.All(new UnitSet()).Where(us => us.Units.Any(u => u.Id == unit.Id)).ToList();

            return this.PreferencesStore.All(new ScaleType()).Where(st => unitSets.Any(us => us.Id == st.UnitSetId)).ToList();
        }

        /// <summary>
        /// Gets the preferred scale.
        /// </summary>
        /// <param name="assetId">The asset identifier.</param>
        /// <param name="attribute">The attribute.</param>
        /// <returns></returns>
        private IList<ScaleType> GetPreferenceScale(in Normevex.Core.Model.Guid<IAsset> assetId, string attribute)
        {
            // The attribute name is remapped through the subclass first, and every later lookup
            // uses the mapped name. "Status" has no scales. The candidate list is built from UOM
            // text, then a fixed or attribute scale Id, then the measurement unit. After that it
            // is narrowed by the asset's measurement type.
            attribute = this.GetAttributeToUse(assetId, attribute);

            if (attribute == "Status")
            {
                return new List<ScaleType>();
            }

            // For the fixed position attributes the UOM-based search below is skipped entirely.
            Guid scaleTypeId = GetScaleIdForSpecificAttributes(attribute);
            IList<ScaleType> measurementScales = new List<ScaleType>();

            if (scaleTypeId == Guid.Empty)
            {
                Unit unit = GetDefaultUnit(assetId, attribute);

                if (unit != null)
                {
                    measurementScales = GetScaleTypesFromUnit(unit);

                    if (!measurementScales.Any())
                    {
                        // GetUnknownScaleType always adds a placeholder when it finds nothing. So
                        // once a default unit is found, the list is non-empty and the fallback
                        // block below is skipped.
                        measurementScales = GetUnknownScaleType(assetId, attribute, unit);
                    }
                }
            }

            if (!measurementScales.Any())
            {
                if (scaleTypeId == Guid.Empty)
                {
                    // The "Scale Id" attribute is read only when no fixed Id applies. A fixed Id,
                    // such as the position Id for "ScaledData", is used as it is.
                    scaleTypeId = this.GetScaleIdAttributeValue(assetId);
                }

                if (scaleTypeId != Guid.Empty)
                {
                    measurementScales = GetScaleTypesFromScaleId(scaleTypeId);
                }

                if (!measurementScales.Any())
                {
                    // The last fallback goes through the "Measurement Unit Id" attribute and can
                    // again end in a hidden placeholder.
                    measurementScales = GetScaleTypesFromMeasurementUnit(assetId, attribute);
                }
            }

            // The measurement type's scale acts as a filter on the candidates, and as a default
            // when no candidates were found.
            ScaleType measurementTypeScaleType = GetScaleTypeFromMeasurementType(assetId);

            List<ScaleType> scaleTypes = new List<ScaleType>();

            if (measurementTypeScaleType != null)
            {
                // The preferred result is the subset of candidates in the same unit set as the
                // measurement type's scale.
                scaleTypes = measurementScales.Where(s => s.UnitSetId == measurementTypeScaleType.UnitSetId).ToList();

                if (!scaleTypes.Any())
                {
                    // This query is lazy and is re-enumerated for each unit tested by Contains
                    // below. Empty conversion Ids are dropped so that units without one never
                    // count as convertible. For example, if a candidate unit and a unit in the
                    // measurement type scale's set share conversion Id C, the measurement type
                    // scale alone is returned.
                    IEnumerable<Guid> conversionUnitIds =
                        measurementScales.SelectMany(GetAllUnits).Select(u => u.ConversionUnitId).Where(id => id != Guid.Empty);

                    if (GetAllUnits(measurementTypeScaleType).Any(u => conversionUnitIds.Contains(u.ConversionUnitId)))
                    {
                        scaleTypes.Add(measurementTypeScaleType);
                    }
                }
            }

            if (scaleTypes.Any())
            {
                return scaleTypes;
            }

            // The measurement type scale is added only when no candidate exists at all. When
            // candidates exist but none matched it, they are returned unfiltered.
            if (!measurementScales.Any() && measurementTypeScaleType != null)
            {
                // use default
                measurementScales.Add(measurementTypeScaleType);
            }

            return measurementScales;
        }

        /// <summary>
        /// Collects the scale's own unit followed by the units of its unit set. Duplicates are
        /// kept, and null parts are skipped.
        /// </summary>
        private static IList<Unit> GetAllUnits(ScaleType scaleType)
        {
            List<Unit> retVal = new List<Unit>();

            if (scaleType.Unit != null)
            {
                retVal.Add(scaleType.Unit);
            }

            if (scaleType.UnitSet?.Units != null)
            {
                retVal.AddRange(scaleType.UnitSet.Units);
            }

            return retVal.ToList();
        }

        /// <summary>
        /// Filters the attributes.
        /// </summary>
        /// <param name="returnAll">if set to <c>true</c> [return all].</param>
        /// <param name="subAttributeTree">The sub attribute tree.</param>
        /// <param name="allAttributes">All attributes.</param>
        /// <returns></returns>
        protected static List<AssetAttribute> FilterAttributes(bool returnAll, string subAttributeTree, List<AssetAttribute> allAttributes)
        {
            // With returnAll the caller's own list instance is returned, so later changes to
            // either affect both.
            if (returnAll)
            {
                return allAttributes;
            }
            List<AssetAttribute> retVal = new List<AssetAttribute>();

            foreach (AssetAttribute kvPair in allAttributes)
            {
                // Keys form a path split on backslashes. An empty subtree keeps only top-level
                // keys, that is, keys without a backslash.
                string[] attributes = kvPair.Key.Split('\\');
                if (subAttributeTree == string.Empty && attributes.Length == 1)
                {
                    retVal.Add(kvPair);
                }
                else if (subAttributeTree != string.Empty)
                {
                    string[] subAttributes = subAttributeTree.Split('\\');
                    // Only direct children of the subtree are kept: exactly one segment deeper,
                    // with every leading segment equal under case-sensitive comparison. For
                    // example, subtree "A\B" keeps "A\B\C" but drops "A\B\C\D", "A\X\C" and "A\B"
                    // itself.
                    if (subAttributes.Length + 1 == attributes.Length)
                    {
                        bool include = true;
                        for (int i = 0; i < subAttributes.Length; i++)
                        {
                            if (subAttributes[i] != attributes[i])
                            {
                                include = false;
                                break;
                            }
                        }
                        if (include)
                        {
                            retVal.Add(kvPair);
                        }
                    }
                }
            }
            return retVal;
        }
        #endregion

        #region public functions

        /// <summary>
        /// Gets the specific preferred unit of measure.
        /// </summary>
        /// <param name="assetId">The asset identifier.</param>
        /// <param name="attribute">The attribute.</param>
        /// <param name="prefType">Type of the preference.</param>
        /// <returns></returns>
        public object GetPreferred(in Normevex.Core.Model.Guid<IAsset> assetId, string attribute, PreferenceType prefType)
        {
            // The return type depends on prefType: a Unit, a list of ScaleType, an int, or a float
            // for TimeWaveform. Callers must cast accordingly. Unhandled preference types give
            // null.
            switch (prefType)
            {
                case PreferenceType.UnitOfMeasure:
                    return this.GetPreferredUnitOfMeasure(assetId, attribute);
                case PreferenceType.Scale:
                    return this.GetPreferredScale(assetId, attribute);
                case PreferenceType.Spectrum:
                    return this.GetPreferredWaveformLines();
                case PreferenceType.OrbitRevolutions:
                    return this.GetPreferredNumberOfRevolutions();
                case PreferenceType.NRecipRevolutions:
                    return this.GetPreferredNumberOfRecipRevolutions();
                case PreferenceType.TimeWaveform:
                    return this.GetPreferredSecondsToShow();
                default:
                    return null;
            }
        }

        /// <summary>
        /// Gets the preferred number of recip revolutions.
        /// </summary>
        /// <returns></returns>
        private int GetPreferredNumberOfRecipRevolutions()
        {
            // Only the first RecipPreference record is read. A missing record gives 0.
            return this.PreferencesStore.All(new RecipPreference()).FirstOrDefault()?.NumberOfRecipRevolutions ?? 0;
        }

        /// <summary>
        /// Gets the preferred seconds to show.
        /// </summary>
        /// <returns></returns>
        private float GetPreferredSecondsToShow()
        {
            // Reads the first SpectrumPreference record's AsyncTimeSpan, or 0 without a record.
            return this.PreferencesStore.All(new SpectrumPreference()).FirstOrDefault()?.AsyncTimeSpan ?? 0;
        }

        /// <summary>
        /// Gets the preferred number of revolutions.
        /// </summary>
        /// <returns></returns>
        private int GetPreferredNumberOfRevolutions()
        {
            // Reads OrbitRevolutions from the first GeneralPreference record, or 0 without a
            // record.
            return this.PreferencesStore.All(new GeneralPreference()).FirstOrDefault()?.OrbitRevolutions ?? 0;
        }

        /// <summary>
        /// Gets the preferred waveform lines.
        /// </summary>
        /// <returns></returns>
        private int GetPreferredWaveformLines()
        {
            // The Spectrum preference returns NumberOfLinesId from the first SpectrumPreference
            // record, or 0 without a record.
            return this.PreferencesStore.All(new SpectrumPreference()).FirstOrDefault()?.NumberOfLinesId ?? 0;
        }
        #endregion
        #region db functions

        /// <summary>
        /// Gets the measurement mapped attributes.
        /// </summary>
        /// <param name="loc">The location.</param>
        /// <param name="mappedAttributes">The mapped attributes.</param>
        /// <param name="provider">The provider.</param>
        /// <returns></returns>
        protected static IList<QueryValue> GetMeasurementMappedAttributes(CMS.Location loc, IList<QueryValue> mappedAttributes, IProvider provider)
        {
            // Works on a copy, so the caller's mapped list is never changed. The three attribute
            // reads below are each taken at a fresh server time.
            IList<QueryValue> result = new List<QueryValue>(mappedAttributes);

            // Alert Method
            SetpointMethod alertAttributeSetpointMethod = SetpointMethod.AlwaysOff;
            SetpointMethod dangerAttributeSetpointMethod = SetpointMethod.AlwaysOff;
            double zeroPosition = 0;

            // Absent method attributes leave AlwaysOff in place, which removes both the over and
            // under mappings.
            object oAlert = provider.GetAttributeValue(loc.AssetId, "Alert Method", provider.GetServerTime());
            if (oAlert != null)
            {
                // Unboxing to SetpointMethod succeeds only when the stored value is that enum or
                // its underlying integral type; any other boxed type throws InvalidCastException.
                alertAttributeSetpointMethod = (SetpointMethod)oAlert;
            }

            object oDanger = provider.GetAttributeValue(loc.AssetId, "Danger Method", provider.GetServerTime());
            if (oDanger != null)
            {
                dangerAttributeSetpointMethod = (SetpointMethod)oDanger;
            }

            // A missing "N" attribute leaves zeroPosition at 0, which removes the "N" mapping
            // further down.
            object oZeroPosition = provider.GetAttributeValue(loc.AssetId, "N", provider.GetServerTime());
            if (oZeroPosition != null)
            {
                zeroPosition = Convert.ToDouble(oZeroPosition);
            }

            IList<QueryValue> toRemove = new List<QueryValue>();
            // AlwaysOff and UserOff drop both "Alert Over" and "Alert Under". Under drops
            // only "Alert Over", and Over drops only "Alert Under". Other methods keep both.
            switch (alertAttributeSetpointMethod)
            {
                case SetpointMethod.AlwaysOff:
                case SetpointMethod.UserOff:
                    // FirstOrDefault adds null when a key is absent. Removing null changes result
                    // only if it holds a null entry, and each key removes at most one matching
                    // item.
                    toRemove.Add(mappedAttributes.FirstOrDefault(mappedAtt => mappedAtt.LocalDatabaseKey == "Alert Over"));
                    toRemove.Add(mappedAttributes.FirstOrDefault(mappedAtt => mappedAtt.LocalDatabaseKey == "Alert Under"));
                    break;
                case SetpointMethod.Under:
                    toRemove.Add(mappedAttributes.FirstOrDefault(mappedAtt => mappedAtt.LocalDatabaseKey == "Alert Over"));
                    break;
                case SetpointMethod.Over:
                    toRemove.Add(mappedAttributes.FirstOrDefault(mappedAtt => mappedAtt.LocalDatabaseKey == "Alert Under"));
                    break;
            }

            switch (dangerAttributeSetpointMethod)
            {
                case SetpointMethod.AlwaysOff:
                case SetpointMethod.UserOff:
                    toRemove.Add(mappedAttributes.FirstOrDefault(mappedAtt => mappedAtt.LocalDatabaseKey == "Danger Over"));
                    toRemove.Add(mappedAttributes.FirstOrDefault(mappedAtt => mappedAtt.LocalDatabaseKey == "Danger Under"));
                    break;
                case SetpointMethod.Under:
                    toRemove.Add(mappedAttributes.FirstOrDefault(mappedAtt => mappedAtt.LocalDatabaseKey == "Danger Over"));
                    break;
                case SetpointMethod.Over:
                    toRemove.Add(mappedAttributes.FirstOrDefault(mappedAtt => mappedAtt.LocalDatabaseKey == "Danger Under"));
                    break;
            }

            // The test is an exact comparison, so any nonzero value, however small, keeps the "N"
            // mapping.
            if (zeroPosition == 0)
            {
                toRemove.Add(mappedAttributes.FirstOrDefault(mappedAtt => mappedAtt.LocalDatabaseKey == "N"));
            }

            // Removals are made on the copy while the lookups above read the original list, so
            // earlier removals never affect later searches.
            toRemove.Each(item =>
            {
                result.Remove(item);
            });

            return result;
        }

        /// <summary>
        /// Gets the point mapped attributes.
        /// </summary>
        /// <param name="loc">The location.</param>
        /// <param name="mappedAttributes">The mapped attributes.</param>
        /// <param name="provider">The provider.</param>
        /// <returns></returns>
        protected static IList<QueryValue> GetPointMappedAttributes(CMS.Location loc, IList<QueryValue> mappedAttributes, IProvider provider)
        {
            // The lookup here wraps loc.Id as the asset Id, whereas the measurement variant uses
            // loc.AssetId.
            IList<QueryValue> result = new List<QueryValue>(mappedAttributes);

            double zeroPosition = 0;

            object oZeroPosition = provider.GetAttributeValue(new Guid<IAsset>(loc.Id), "Zero Position", provider.GetServerTime());
            if (oZeroPosition != null)
            {
                zeroPosition = Convert.ToDouble(oZeroPosition);
            }

            IList<QueryValue> toRemove = new List<QueryValue>();
            // A zero or missing "Zero Position" value drops that mapping. FirstOrDefault gives
            // null when the key is absent, and removing null leaves the copy unchanged unless it
            // holds a null entry.
            if (zeroPosition == 0)
            {
                toRemove.Add(mappedAttributes.FirstOrDefault(mappedAtt => mappedAtt.LocalDatabaseKey == "Zero Position"));
            }

            toRemove.Each(item =>
            {
                result.Remove(item);
            });

            return result;
        }
        #endregion

        public DateTime GetServerTime()
        {
            // ToLocalTime applies the local machine's time zone. A value already marked Local is
            // returned unchanged, and an Unspecified one is treated as UTC.
            return GetServerTimeUniversal().ToLocalTime();
        }
    }
}
