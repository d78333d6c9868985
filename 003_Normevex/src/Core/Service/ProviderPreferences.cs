/*
 * Resolves display preferences for an asset attribute: its unit of measure, its list of scale
 * types, a few numeric plot settings, and which mapped setpoint attributes stay visible. Scale
 * resolution starts from attribute values read through the abstract hooks. It goes through unit
 * and unit-set lookups in the template store to scale types held in the preferences store, then
 * narrows the result by the asset's measurement type. GetPreferred is the public entry point and
 * dispatches by preference type. The unit and scale paths return null whenever CanGetPreferred is
 * false. Subclasses supply attribute reading and attribute-name mapping through the abstract
 * members.
 */
namespace Normevex.Core.Service
{
    #region references
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Client.Helpers;
    using DataTranslator;
    using Domain;
    using Domain.CMS;
    using Extensions;
    using Interfaces;
    using Model;
    #endregion

    /// <summary>
    /// Base for preference providers; a subclass only has to implement the abstract hooks at the
    /// bottom, and every lookup here reads through them or through the two stores.
    /// </summary>
    public abstract class ProviderPreferences
    {
        /// <summary>
        /// Holds ScaleType records and the recip, spectrum and general preference records; scale
        /// types built here are bound to this store.
        /// </summary>
        protected readonly IStore PreferencesStore;

        /// <summary>
        /// Holds the Unit, UnitSet and MeasurementType definitions and is handed to
        /// CoreConfigurationHelper for setpoint unit matching.
        /// </summary>
        private readonly IStore templateStore;

        /// <summary>
        /// Neither store is checked for null, so a null store fails only at its first use.
        /// </summary>
        protected ProviderPreferences(IStore preferencesStore, IStore templateStore)
        {
            PreferencesStore = preferencesStore;
            this.templateStore = templateStore;
        }

        /// <summary>
        /// Returns null when the asset has no "Measurement Unit Id" attribute or when no template
        /// unit has the stored id.
        /// </summary>
        protected Unit GetMeasurementUnit(Guid<IAsset> assetId)
        {
            Unit measurementUnit = null;
            var unitIdAttribute = GetAssetAttribute(assetId, "Measurement Unit Id");
            if (unitIdAttribute.IsNotNull())
            {
                var unitId = Guid.Empty;
                // An empty string leaves unitId at Guid.Empty, so the lookup below searches for a
                // unit whose Id is Guid.Empty; a non-empty string that is not a GUID makes the
                // Guid constructor throw FormatException.
                if (unitIdAttribute.StringValue.IsNotNullOrEmpty())
                {
                    unitId = new Guid(unitIdAttribute.StringValue);
                }
                measurementUnit = templateStore.All(new Unit()).FirstOrDefault(u => u.Id == unitId);
            }
            return measurementUnit;
        }

        /// <summary>
        /// Matches the attribute's unit strings to a setpoint unit in the template store; the
        /// result is null when the first string is empty or nothing matches.
        /// </summary>
        protected Unit GetDefaultUnit(Guid<IAsset> assetId, string attribute)
        {
            Unit defaultUnit = null;
            var abbr = GetUomForAssetAttribute(assetId, attribute);
            var abbr2 = GetUomAbbreviationForAssetAttribute(assetId, attribute);
            // Only the first string gates the lookup; the second is passed along even when it is
            // empty.
            if (abbr.IsNotNullOrEmpty())
            {
                defaultUnit = CoreConfigurationHelper.GetSetpointUnit(abbr, abbr2, templateStore);
                if (defaultUnit == null)
                {
                    Log.AtWarning(string.Format("found no equivalent Setpoint unit for {0} ({1})", abbr, abbr2));
                }
            }
            return defaultUnit;
        }

        /// <summary>
        /// Guid.Empty means "no scale id on this asset", and GetPreferenceScale tests for that
        /// value to decide whether to try this source.
        /// </summary>
        protected Guid GetScaleIdAttributeValue(Guid<IAsset> assetId)
        {
            var scaleId = Guid.Empty;
            var scaleAttribute = GetAssetAttribute(assetId, "Scale Id");
            if (scaleAttribute.IsNotNull() && scaleAttribute.StringValue.IsNotNullOrEmpty())
            {
                scaleId = new Guid(scaleAttribute.StringValue);
            }
            return scaleId;
        }

        /// <summary>
        /// The attribute's integer value is narrowed to Int16 before the enum cast, so a value
        /// outside the Int16 range throws OverflowException; a missing attribute gives
        /// SubUnits.None.
        /// </summary>
        protected SubUnits GetSubUnitValue(Guid<IAsset> assetId)
        {
            var subUnit = SubUnits.None;
            var subUnitAttribute = GetAssetAttribute(assetId, "Subunit");
            if (subUnitAttribute.IsNotNull())
            {
                subUnit = (SubUnits)Convert.ToInt16(subUnitAttribute.EnumIntValue);
            }
            return subUnit;
        }

        /// <summary>
        /// A missing "Is Integrated" attribute counts as not integrated, which makes
        /// GetScaleTypeFromMeasurementType use the plain ScaleId.
        /// </summary>
        protected bool GetMeasurementIsIntegratedAttributeValue(Guid<IAsset> assetId)
        {
            var measurementIsIntegrated = false;
            var measurementIsIntegratedAttribute = GetAssetAttribute(assetId, "Is Integrated");
            if (measurementIsIntegratedAttribute.IsNotNull())
            {
                measurementIsIntegrated = measurementIsIntegratedAttribute.BoolValue;
            }
            return measurementIsIntegrated;
        }

        /// <summary>
        /// Guid.Empty when the attribute is absent or empty; a non-GUID string throws
        /// FormatException.
        /// </summary>
        protected Guid GetMeasurementTypeAttributeValue(Guid<IAsset> assetId)
        {
            var measurementTypeId = Guid.Empty;
            var measurementTypeIdAttribute = GetAssetAttribute(assetId, "Measurement Type Id");
            if (measurementTypeIdAttribute.IsNotNull() && measurementTypeIdAttribute.StringValue.IsNotNullOrEmpty())
            {
                measurementTypeId = new Guid(measurementTypeIdAttribute.StringValue);
            }
            return measurementTypeId;
        }

        /// <summary>
        /// Returns the setpoint unit of the preferred scale for the attribute,
        /// falling back to the default unit of the attribute.
        /// </summary>
        /// <param name="assetId">The asset id.</param>
        /// <param name="attribute">The attribute.</param>
        protected Unit GetPreferredUnitOfMeasure(Guid<IAsset> assetId, string attribute)
        {
            // The gate runs first so that no store is read when preferences are off.
            if (!CanGetPreferred())
            {
                return null;
            }
            var unitAttribute = GetAttributeToUse(assetId, attribute);
            var defaultUnit = GetDefaultUnit(assetId, attribute);
            // An empty mapped attribute name means there is nothing to resolve, so null is
            // returned rather than the default unit.
            if (unitAttribute.IsNullOrEmpty())
            {
                return null;
            }
            // For "Scale Factor" the scale lookup is skipped and the attribute's default unit is
            // returned, which may itself be null.
            if (unitAttribute != "Scale Factor")
            {
                var preferenceScale = GetPreferenceScale(assetId, unitAttribute).FirstOrDefault();
                if (preferenceScale.IsNotNull())
                {
                    // The first candidate scale wins; its unit's name and description are matched
                    // back to a setpoint unit in the template store the same way GetDefaultUnit
                    // matches the attribute's strings.
                    return CoreConfigurationHelper.GetSetpointUnit(preferenceScale.Unit.Name, preferenceScale.Unit.Description, templateStore);
                }
            }
            return defaultUnit;
        }

        protected IList<ScaleType> GetPreferredScale(Guid<IAsset> assetId, string attribute)
        {
            if (!CanGetPreferred())
            {
                return null;
            }
            // With no preferred element there is no asset to narrow by, so every scale type in the
            // preferences store is returned unfiltered.
            var element = GetPreferredElement(assetId);
            if (element.IsNull())
            {
                return PreferencesStore.All(new ScaleType()).ToList();
            }
            var preferenceScale = GetPreferenceScale(assetId, attribute).ToList();
            // GetPreferredUnitOfMeasure runs its own GetPreferenceScale lookup, so the scale chain
            // is evaluated twice on this path.
            var unit = GetPreferredUnitOfMeasure(assetId, attribute);

            IList<ScaleType> newScaleTypes;

            // When a preferred unit exists, each candidate scale is rebuilt as a new ScaleType
            // bound to PreferencesStore whose Unit is a copy of the preferred unit's Id, Name and
            // Description, while the scale's own Id, subunit, plot type and unit set are kept
            // through Coalesce.
            if (unit.IsNotNull())
            {
                newScaleTypes = preferenceScale.Select(scaleType => new ScaleType
                {
                    Id = scaleType.Coalesce(s => s.Id, Guid.NewGuid()),
                    UseActiveRecord = true,
                    Store = PreferencesStore,
                    UnitId = unit.Id,
                    Unit = new Unit()
                    {
                        Id = unit.Id,
                        Name = unit.Name,
                        Description = unit.Description
                    },
                    SpectrumSubUnit = scaleType.Coalesce(s => s.SpectrumSubUnit, SubUnits.PeakToPeak),
                    PlotTypes = scaleType.Coalesce(s => s.PlotTypes, PlotTypes.NoPlot),
                    UnitSetId = scaleType.Coalesce(s => s.UnitSetId, default(Guid))
                }).ToList();

                // With no candidate scales, one scale is synthesized for the preferred unit with a
                // fresh Id, PeakToPeak and NoPlot, so callers always receive at least one scale
                // whenever a unit was found.
                if (!newScaleTypes.Any())
                {
                    newScaleTypes.Add(new ScaleType
                     {
                         Id = Guid.NewGuid(),
                         UseActiveRecord = true,
                         Store = PreferencesStore,
                         UnitId = unit.Id,
                         Unit = new Unit()
                         {
                             Id = unit.Id,
                             Name = unit.Name,
                             Description = unit.Description
                         },
                         SpectrumSubUnit = SubUnits.PeakToPeak,
                         PlotTypes = PlotTypes.NoPlot
                     });
                }
            }
            else
            {
                // Without a preferred unit the candidate scales are returned as found, possibly
                // empty.
                newScaleTypes = preferenceScale;
            }

            return newScaleTypes;
        }

        /// <summary>
        /// These three attribute names are forced onto the position scale; every other name gives
        /// Guid.Empty, which GetPreferenceScale reads as "no override".
        /// </summary>
        protected Guid GetScaleIdForSpecificAttributes(string attribute)
        {
            var scaleId = Guid.Empty;
            if (attribute == "ScaledData" ||
                attribute == "Horizontal Bearing Clearance" ||
                attribute == "Vertical Bearing Clearance")
            {
                scaleId = ScaleType.PositionId;
            }
            return scaleId;
        }

        /// <summary>
        /// Returns the first scale of the unit set tied to the asset's measurement type, or null
        /// when the type or its scale cannot be found.
        /// </summary>
        protected ScaleType GetScaleTypeFromMeasurementType(Guid<IAsset> assetId)
        {
            var measurementTypeId = GetMeasurementTypeAttributeValue(assetId);
            var measurementIsIntegrated = GetMeasurementIsIntegratedAttributeValue(assetId);

            // SingleOrDefault throws InvalidOperationException if the template store holds more
            // than one measurement type with this id.
            var measurementType = templateStore.All(new MeasurementType()).SingleOrDefault(mt => mt.Id == measurementTypeId);
            if (measurementType == null)
            {
                return null;
            }
            // For example, an asset with "Is Integrated" true uses the type's IntegratedScaleId
            // instead of its ScaleId.
            var scaleId = measurementIsIntegrated ? measurementType.IntegratedScaleId : measurementType.ScaleId;
            var scaleType = GetScaleTypesFromScaleId(scaleId).FirstOrDefault();
            return scaleType;
        }

        /// <summary>
        /// Returns an empty list when the asset has no resolvable measurement unit; otherwise
        /// scales of the unit sets containing that unit, or the GetUnknownScaleType fallback when
        /// none exist.
        /// </summary>
        protected IList<ScaleType> GetScaleTypesFromMeasurementUnit(Guid<IAsset> assetId, string attribute)
        {
            var measurementUnit = GetMeasurementUnit(assetId);

            IList<ScaleType> scaleTypes = new List<ScaleType>();
            if (measurementUnit.IsNotNull())
            {
                scaleTypes = GetScaleTypesFromUnit(measurementUnit);

                if (!scaleTypes.Any())
                {
                    scaleTypes = GetUnknownScaleType(assetId, attribute, measurementUnit);
                }
            }
            return scaleTypes;
        }

        /// <summary>
        /// The id may name either a scale type or a unit set. If a scale type with that id exists,
        /// all scales sharing its UnitSetId are returned, itself included; otherwise the id is
        /// tried as a UnitSetId directly.
        /// </summary>
        protected IList<ScaleType> GetScaleTypesFromScaleId(Guid scaleTypeId)
        {
            IList<ScaleType> scaleTypes = new List<ScaleType>();
            // Guid.Empty yields an empty list without reading the store.
            if (scaleTypeId == Guid.Empty)
            {
                return scaleTypes;
            }
            var setpointScaleType = PreferencesStore.All(new ScaleType()).FirstOrDefault(st => st.Id == scaleTypeId);
            if (setpointScaleType.IsNotNull())
            {
                scaleTypes = PreferencesStore.All(new ScaleType()).Where(st => st.UnitSetId == setpointScaleType.UnitSetId).ToList();
            }
            else
            {
                scaleTypes = PreferencesStore.All(new ScaleType()).Where(st => st.UnitSetId == scaleTypeId).ToList();
            }
            return scaleTypes;
        }

        /// <summary>
        /// Membership is by unit Id; a set with a null Units list owns nothing. The set itself must
        /// not be null.
        /// </summary>
        protected bool BelongsToUnitSet(Unit unit, UnitSet set)
        {
            return set.Units.IsNotNull() && set.Units.Any(u => unit.Id == u.Id);
        }

        /// <summary>
        /// Keeps the order of the input list; scales without a UnitSet are skipped, which keeps
        /// BelongsToUnitSet's non-null precondition.
        /// </summary>
        protected List<ScaleType> GetScalesOwningUnit(Unit unit, List<ScaleType> scales)
        {
            var owningScales = new List<ScaleType>();

            var findscalesWithUnitSet = scales.Where(sc => sc.UnitSet.IsNotNull());

            foreach (var scale in findscalesWithUnitSet)
            {
                if (BelongsToUnitSet(unit, scale.UnitSet))
                {
                    owningScales.Add(scale);
                }
            }
            return owningScales;
        }

        /// <summary>
        /// Backup method for unit preferences when there's a required unit missing.
        /// </summary>
        /// <param name="assetId"></param>
        /// <param name="attribute"></param>
        /// <param name="unit"></param>
        protected IList<ScaleType> GetUnknownScaleType(Guid<IAsset> assetId, string attribute, Unit unit)
        {
            IList<ScaleType> units = new List<ScaleType>();

            if (unit.IsNull())
            {
                return units;
            }
            // Scales without a Unit are excluded before the ownership test.
            var availableScales = PreferencesStore.All(new ScaleType()).Where(s => s.Unit.IsNotNull()).ToList();
            var owningScales = GetScalesOwningUnit(unit, availableScales);

            if (owningScales.Count > 1)
            {
                var setting = GetSubUnitValue(assetId);
                // For example, an asset whose "Subunit" is None, or a preference-dependent
                // attribute, keeps only scales with UseNoneSubUnit true; any other subunit keeps
                // only those with it false.
                var useNoneSubUnit = setting == SubUnits.None || GetIsPreferenceDependent(attribute);

                units = owningScales.Where(scl => scl.UseNoneSubUnit == useNoneSubUnit).ToList();
            }
            // case where the subunit doesn't matter when showing attributes
            else if (owningScales.Count == 1)
            {
                units = owningScales.ToList();
            }
            // Reached when no scale owns the unit or the subunit filter removed them all.
            if (!units.Any())
            {
                // The placeholder gets a new Guid on every call, so two calls for the same unit
                // return different Ids. It is not bound to a store and belongs to no unit set.
                units.Add(new ScaleType
                {
                    Id = Guid.NewGuid(),
                    UnitId = unit.Id,
                    Unit = unit,
                    UnitSetId = UnitSet.NoUnitSetId,
                    Name = unit.Name,
                    IsHidden = true
                });
            }
            return units;
        }

        /// <summary>
        /// Unit sets come from the template store and the matching scales from the preferences
        /// store, joined on UnitSetId; a null unit gives an empty list.
        /// </summary>
        private IList<ScaleType> GetScaleTypesFromUnit(Unit unit)
        {
            IList<ScaleType> scaleTypes = new List<ScaleType>();

            if (unit.IsNotNull())
            {
                var unitSets = templateStore.All(new UnitSet()).Where(us => us.Units.Any(u => u.Id == unit.Id)).ToList();
                scaleTypes = PreferencesStore.All(new ScaleType()).Where(st => unitSets.Any(us => us.Id == st.UnitSetId)).ToList();
            }
            return scaleTypes;
        }

        /// <summary>
        /// Get the Scale Types that are available for the current element
        /// 
        /// The order that we retieve the Scale type matters and is as follow:
        /// 
        /// 1) Try to retrieve the scale type from the default Unit of Measure of an 
        /// element (Unit Configuration)
        /// 
        /// 2) Try to retrieve the Scale Type from a Scale Id
        /// 
        /// 3) Try to retrieve the Scale Type from the measurement unit of the element
        /// 
        /// 4) Narrow the result to the Scale Type contained within the
        /// Measurement Type of the element, or use it if nothing was found
        /// </summary>
        /// <param name="assetId"></param>
        /// <param name="attribute"></param>
        protected IList<ScaleType> GetPreferenceScale(Guid<IAsset> assetId, string attribute)
        {
            // Every later step, the default-unit lookup included, uses the mapped attribute name
            // rather than the one passed in.
            attribute = GetAttributeToUse(assetId, attribute);
            // A forced scale id skips Step 1 and is used directly in Step 2.
            var scaleId = GetScaleIdForSpecificAttributes(attribute);
            IList<ScaleType> scaleTypes = new List<ScaleType>();

            // Step 1 - Retrieve scale types from the default unit
            if (scaleId == Guid.Empty)
            {
                var defaultUnit = GetDefaultUnit(assetId, attribute);
                if (defaultUnit.IsNotNull())
                {
                    scaleTypes = GetScaleTypesFromUnit(defaultUnit);
                    if (!scaleTypes.Any())
                    {
                        scaleTypes = GetUnknownScaleType(assetId, attribute, defaultUnit);
                    }
                }
            }

            // Step 2 - Retrieve scale Id from the element
            if (!scaleTypes.Any())
            {
                // If it was not possible to locate the scale from the unit (Step 1),
                // try to find it directly from the element (Step 2)
                if (scaleId == Guid.Empty)
                {
                    // Only consulted when no forced id exists, so an asset's "Scale Id" cannot
                    // override the position scale of the special attributes.
                    scaleId = GetScaleIdAttributeValue(assetId);
                }
                if (scaleId != Guid.Empty)
                {
                    scaleTypes = GetScaleTypesFromScaleId(scaleId);
                }

                // Step 3 - Retrieve scale based on the unit set
                if (!scaleTypes.Any())
                {
                    scaleTypes = GetScaleTypesFromMeasurementUnit(assetId, attribute);
                }
            }

            // Looked up on every call, even when Steps 1–3 found nothing.
            var measurementTypeScaleType = GetScaleTypeFromMeasurementType(assetId);

            var otherScaleTypes = new List<ScaleType>();
            if (measurementTypeScaleType.IsNotNull())
            {
                // Narrowing keeps only candidates in the same unit set as the measurement type's
                // scale.
                otherScaleTypes = scaleTypes.Where(s => s.UnitSetId == measurementTypeScaleType.UnitSetId).ToList();

                if (!otherScaleTypes.Any())
                {
                    // Case where the measurement type scale id is different,
                    // but has a conversion unit, from the current scaletypes
                    var conversionUnitIds =
                        scaleTypes
                            .SelectMany(GetAllUnits)
                            .Select(u => u.ConversionUnitId)
                            .Where(id => id != Guid.Empty);

                    var scaleTypeToAdd = GetAllUnits(measurementTypeScaleType).Any(u => conversionUnitIds.Contains(u.ConversionUnitId));
                    if (scaleTypeToAdd)
                    {
                        otherScaleTypes.Add(measurementTypeScaleType);
                    }
                }
            }

            // A narrowed or linked result replaces the candidates entirely.
            if (otherScaleTypes.Any())
            {
                return otherScaleTypes;
            }

            // The measurement type's scale is only a last resort when no step found anything;
            // unrelated non-empty candidates are returned unchanged.
            if (!scaleTypes.Any() && measurementTypeScaleType != null)
            {
                scaleTypes.Add(measurementTypeScaleType);
            }

            return scaleTypes;
        }

        /// <summary>
        /// The scale's own unit comes first, followed by every unit of its unit set, so a unit can
        /// appear twice.
        /// </summary>
        private static IList<Unit> GetAllUnits(ScaleType scaleType)
        {
            var allUnits = new List<Unit>();
            if (scaleType.Unit != null)
            {
                allUnits.Add(scaleType.Unit);
            }
            if (scaleType.UnitSet != null
                && scaleType.UnitSet.Units != null)
            {
                allUnits.AddRange(scaleType.UnitSet.Units);
            }
            return allUnits.ToList();
        }

        /// <summary>
        /// Returns the attributes that are direct children of subAttributeTree in the
        /// backslash-separated key hierarchy, or all of them when returnAll is set.
        /// </summary>
        protected IList<AssetAttribute> FilterAttributes(bool returnAll, string subAttributeTree, IList<AssetAttribute> allAttributes)
        {
            if (returnAll)
            {
                return allAttributes;
            }

            var attributes = new List<AssetAttribute>();
            foreach (var attribute in allAttributes)
            {
                var splitKey = attribute.Key.Split('\\');

                // An empty tree selects top-level keys, those with no backslash at all.
                if (subAttributeTree == string.Empty && splitKey.Length == 1)
                {
                    attributes.Add(attribute);
                }
                else if (subAttributeTree != string.Empty)
                {
                    // subAttributeTree must not be null: null fails both empty-string tests and
                    // reaches Split here.
                    var splitTree = subAttributeTree.Split('\\');

                    // For example, tree "A\B" keeps "A\B\C" but drops "A\B" and "A\B\C\D" on
                    // length, and drops "A\X\C" in the loop below; segments compare
                    // case-sensitively.
                    if (splitTree.Length + 1 == splitKey.Length)
                    {
                        var isValid = true;

                        for (var i = 0; i < splitTree.Length; i++)
                        {
                            if (splitTree[i] != splitKey[i])
                            {
                                isValid = false;
                                break;
                            }
                        }

                        if (isValid)
                        {
                            attributes.Add(attribute);
                        }
                    }
                }
            }
            return attributes;
        }

        /// <summary>
        /// Maps the requested attribute name to the one whose preferences apply; an empty result
        /// makes GetPreferredUnitOfMeasure return null.
        /// </summary>
        protected abstract string GetAttributeToUse(Guid<IAsset> assetId, string attribute);

        /// <summary>
        /// Gates the unit and scale preferences: false makes both return null.
        /// </summary>
        protected abstract bool CanGetPreferred();

        /// <summary>
        /// A null result makes GetPreferredScale return every stored scale type.
        /// </summary>
        protected abstract Location GetPreferredElement(Guid<IAsset> assetId);

        /// <summary>
        /// True forces scales with UseNoneSubUnit when several scales own a unit.
        /// </summary>
        protected abstract bool GetIsPreferenceDependent(string attribute);

        /// <summary>
        /// May return null; every attribute reader above treats null as "attribute absent".
        /// </summary>
        protected abstract AssetAttribute GetAssetAttribute(Guid<IAsset> assetId, string attribute);

        /// <summary>
        /// Its result must be non-empty for any default unit to be resolved.
        /// </summary>
        protected abstract string GetUomForAssetAttribute(Guid<IAsset> assetId, string attribute);

        protected abstract string GetUomAbbreviationForAssetAttribute(Guid<IAsset> assetId, string attribute);

        /// <summary>
        /// Returns a boxed value whose type depends on prefType: a Unit, an IList of ScaleType, an
        /// int, or a float for SecondsToShow. Any other preference type returns null. The four
        /// numeric preferences ignore assetId and attribute.
        /// </summary>
        public object GetPreferred(Guid<IAsset> assetId, string attribute, PreferenceType prefType)
        {
            object returnValue = null;
            switch (prefType)
            {
                case PreferenceType.Unit:
                    returnValue = GetPreferredUnitOfMeasure(assetId, attribute);
                    break;
                case PreferenceType.Scale:
                    returnValue = GetPreferredScale(assetId, attribute);
                    break;
                case PreferenceType.WaveformLines:
                    returnValue = GetPreferredWaveformLines();
                    break;
                case PreferenceType.NumberOfRevolutions:
                    returnValue = GetPreferredNumberOfRevolutions();
                    break;
                case PreferenceType.NumberOfRecipRevolutions:
                    returnValue = GetPreferredNumberOfRecipRevolutions();
                    break;
                case PreferenceType.SecondsToShow:
                    returnValue = GetPreferredSecondsToShow();
                    break;
            }
            return returnValue;
        }

        /// <summary>
        /// Each of these readers takes the first stored record of its type and returns 0 when the
        /// store has none.
        /// </summary>
        private int GetPreferredNumberOfRecipRevolutions()
        {
            var preferredRecipRevolutions = 0;
            var previousRecipPreference = PreferencesStore.All(new RecipPreference()).FirstOrDefault();
            if (previousRecipPreference.IsNotNull())
            {
                preferredRecipRevolutions = previousRecipPreference.NumRevolutions;
            }
            return preferredRecipRevolutions;
        }

        private float GetPreferredSecondsToShow()
        {
            var preferredSecondsToShow = 0f;
            var previousAsyncPreference = PreferencesStore.All(new SpectrumPreference()).FirstOrDefault();
            if (previousAsyncPreference.IsNotNull())
            {
                preferredSecondsToShow = previousAsyncPreference.AsyncTimeSpan;
            }
            return preferredSecondsToShow;
        }

        private int GetPreferredNumberOfRevolutions()
        {
            var preferredRevolutions = 0;
            var previousGeneralPreference = PreferencesStore.All(new GeneralPreference()).FirstOrDefault();
            if (previousGeneralPreference.IsNotNull())
            {
                preferredRevolutions = previousGeneralPreference.OrbitRevolutions;
            }
            return preferredRevolutions;
        }

        /// <summary>
        /// Reads the same SpectrumPreference record as GetPreferredSecondsToShow and returns its
        /// NumberOfLinesId field.
        /// </summary>
        private int GetPreferredWaveformLines()
        {
            var preferredLines = 0;
            var previousWaveformPrefence = PreferencesStore.All(new SpectrumPreference()).FirstOrDefault();
            if (previousWaveformPrefence.IsNotNull())
            {
                preferredLines = previousWaveformPrefence.NumberOfLinesId;
            }
            return preferredLines;
        }

        /// <summary>
        /// Works on a copy, so the caller's list is never modified. All three values are read for
        /// the location's AssetId at the current server time, and absent values count as AlwaysOff
        /// or zero.
        /// </summary>
        protected IList<QueryValue> GetMeasurementMappedAttributes(Location loc, IList<QueryValue> mappedAttributes, IProvider provider)
        {
            IList<QueryValue> result = new List<QueryValue>(mappedAttributes);

            var alarmMethod = SetpointMethod.AlwaysOff;
            var dangerMethod = SetpointMethod.AlwaysOff;
            double n = 0;

            var alertMethod = provider.GetAttributeValue(loc.AssetId, "Alert Method", provider.GetServerTime(), null, false, null);
            if (alertMethod.IsNotNull())
            {
                // The cast unboxes, so the provider must return the value boxed as SetpointMethod
                // or its underlying integral type, or an InvalidCastException is thrown.
                alarmMethod = (SetpointMethod)alertMethod;
            }

            var dangerMethodAtt = provider.GetAttributeValue(loc.AssetId, "Danger Method", provider.GetServerTime(), null, false, null);
            if (dangerMethodAtt.IsNotNull())
            {
                dangerMethod = (SetpointMethod)dangerMethodAtt;
            }

            var nAtt = provider.GetAttributeValue(loc.AssetId, "N", provider.GetServerTime(), null, false, null);
            if (nAtt.IsNotNull())
            {
                n = Convert.ToDouble(nAtt);
            }

            IList<QueryValue> mappedAttributesToRemove = new List<QueryValue>();
            // Off methods hide both alert limits; Under keeps only "Alert Under" and Over keeps
            // only "Alert Over". Any other method hides nothing.
            switch (alarmMethod)
            {
                case SetpointMethod.AlwaysOff:
                case SetpointMethod.UserOff:
                    mappedAttributesToRemove.Add(mappedAttributes.FirstOrDefault(mappedAtt => mappedAtt.LocalDatabaseKey == "Alert Over"));
                    mappedAttributesToRemove.Add(mappedAttributes.FirstOrDefault(mappedAtt => mappedAtt.LocalDatabaseKey == "Alert Under"));
                    break;
                case SetpointMethod.Under:
                    mappedAttributesToRemove.Add(mappedAttributes.FirstOrDefault(mappedAtt => mappedAtt.LocalDatabaseKey == "Alert Over"));
                    break;
                case SetpointMethod.Over:
                    mappedAttributesToRemove.Add(mappedAttributes.FirstOrDefault(mappedAtt => mappedAtt.LocalDatabaseKey == "Alert Under"));
                    break;
            }

            // The danger limits follow the same rule as the alert limits, driven by "Danger
            // Method".
            switch (dangerMethod)
            {
                case SetpointMethod.AlwaysOff:
                case SetpointMethod.UserOff:
                    mappedAttributesToRemove.Add(mappedAttributes.FirstOrDefault(mappedAtt => mappedAtt.LocalDatabaseKey == "Danger Over"));
                    mappedAttributesToRemove.Add(mappedAttributes.FirstOrDefault(mappedAtt => mappedAtt.LocalDatabaseKey == "Danger Under"));
                    break;
                case SetpointMethod.Under:
                    mappedAttributesToRemove.Add(mappedAttributes.FirstOrDefault(mappedAtt => mappedAtt.LocalDatabaseKey == "Danger Over"));
                    break;
                case SetpointMethod.Over:
                    mappedAttributesToRemove.Add(mappedAttributes.FirstOrDefault(mappedAtt => mappedAtt.LocalDatabaseKey == "Danger Under"));
                    break;
            }

            // An N of zero, including an absent N, hides the "N" attribute.
            if (n == 0)
            {
                mappedAttributesToRemove.Add(mappedAttributes.FirstOrDefault(mappedAtt => mappedAtt.LocalDatabaseKey == "N"));
            }

            // A key missing from the list adds a null entry, and removing null changes nothing
            // unless the list holds null; only the first entry with each key is removed.
            mappedAttributesToRemove.Each(item => result.Remove(item));

            return result;
        }

        /// <summary>
        /// Reads "Zero Position" for an asset id built from loc.Id rather than loc.AssetId, and
        /// hides that attribute when it is absent or zero; the caller's list is left untouched.
        /// </summary>
        protected IList<QueryValue> GetPointMappedAttributes(Location loc, IList<QueryValue> mappedAttributes, IProvider provider)
        {
            IList<QueryValue> result = new List<QueryValue>(mappedAttributes);

            double zeroPosAtt = 0;

            object zeroPositionMethod = provider.GetAttributeValue(new Guid<IAsset>(loc.Id), "Zero Position", provider.GetServerTime(), null, false, null);
            if (zeroPositionMethod.IsNotNull())
            {
                zeroPosAtt = Convert.ToDouble(zeroPositionMethod);
            }

            IList<QueryValue> mappedAttributesToRemove = new List<QueryValue>();
            if (zeroPosAtt == 0)
            {
                mappedAttributesToRemove.Add(mappedAttributes.FirstOrDefault(mappedAtt => mappedAtt.LocalDatabaseKey == "Zero Position"));
            }

            mappedAttributesToRemove.Each(item => result.Remove(item));

            return result;
        }
    }
}
