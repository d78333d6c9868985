/*
 * Brings the units stored in the template store into an AF units-of-measure database and keeps
 * their conversion formulas current. ImportUnits loads every Unit, checks that each non-integrated
 * unit resolves through GetUnitOfMeasure, and if any do not, adds the missing base units first. It
 * then adds the remaining units against their base UOMs, checks the database in and checks again,
 * passing the negated result to the Throws extension with MissingMemberException. Base units must
 * be applied and refreshed before dependent units are added, because each new UOM references one
 * already in the database. UpdateUOMFormulas runs on its own and rewrites the formulas of
 * formula-based UOMs from the units' gain and offset.
 */
using Normevex.Core;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using NCalc;
using OSIsoft.AF.UnitsOfMeasure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace Normevex.CoreDisplay.Services
{
    public class AFUOMBuilder
    {
        /// <summary>
        /// Returns false at the first non-integrated unit with no matching UOM and logs a warning
        /// for it; integrated units are skipped, so an empty list or an all-integrated list gives
        /// true.
        /// </summary>
        public bool AllUnitsAreInUomDatabase(IList<Unit> units, UOMDatabase uomDatabase, CultureInfo afCulture)
        {
            bool result = true;
            foreach (Unit unit in units)
            {
                if (unit.IsIntegrated == false)
                {
                    UOM afUom = GetUnitOfMeasure(unit.Name, unit.Description, uomDatabase, afCulture);
                    if (afUom == null)
                    {
                        // Inside this branch afUom is null, so the group column of this warning
                        // always reads NOT FOUND.
                        Log.AtWarning(String.Format(
                            "UOMBuilder:: unit description: {0}, name: {1}, conversion to {2}: {3}, group: {4}",
                            unit.Description.TranslateGeneratedString(afCulture),
                            unit.Name.TranslateGeneratedString(afCulture),
                            unit.BaseUnit.Name,
                            unit.Gain,
                            afUom == null ? "NOT FOUND" : afUom.Class.Name));
                        result = false;
                        // Stops at the first missing unit, so later units are neither checked nor
                        // logged.
                        break;
                    }
                    Log.AtDebug(String.Format(
                        "UOMBuilder:: unit description: {0}, name: {1}, group: {2}",
                        unit.Description.TranslateGeneratedString(afCulture),
                        unit.Name.TranslateGeneratedString(afCulture),
                        afUom == null ? "NOT FOUND" : afUom.Class.Name));
                }
            }

            return result;

        }

        public void ImportUnits(UOMDatabase uomDatabase, IStore templateStore, CultureInfo cultureInfo)
        {
            ImportInner(cultureInfo, templateStore, uomDatabase);
        }

        /// <summary>
        /// Each add step works from the same units list, and some steps change a unit's Gain and
        /// Offset in place before it is added.
        /// </summary>
        private void ImportInner(CultureInfo cultureInfo, IStore templateStore, UOMDatabase uomDatabase)
        {
            Log.AtInfo("Attempting To Import Setpoint Units");
            List<Unit> units = templateStore.All<Unit>(new Unit()).ToList();

            bool success = AllUnitsAreInUomDatabase(units, uomDatabase, cultureInfo);

            if (success)
            {
                Log.AtInfo("All Setpoint units are in UOM");
            }
            else
            {
                
                // Distinct uses the default case-sensitive comparer, while the base-unit lookup
                // later matches names ignoring case, so names differing only by case are each
                // processed.
                List<string> baseUnitNames = (from mu in units select mu.BaseUnit.Name.TranslateGeneratedString(cultureInfo)).Distinct().ToList();

                AddBaseUnitsToUomDatabase(uomDatabase, templateStore, units, baseUnitNames, cultureInfo);
                AddUnitsToUomDatabase(uomDatabase, units, cultureInfo);

                // Commits the added classes and UOMs before the second check, which reads the
                // database again.
                uomDatabase.CheckIn();

                success = AllUnitsAreInUomDatabase(units, uomDatabase, cultureInfo);
            }

            (!success).Throws<MissingMemberException>("Units are missing in the UOM Database");
          
        }

        /// <summary>
        /// Adds the cycle-per-minute unit relative to hertz rather than to its own base unit. Gain
        /// is divided by the hertz gain and the hertz offset is subtracted; for example, a gain of
        /// 2 with a hertz gain of 4 becomes 0.5. The unit object is changed in place. Returns false
        /// when hertz has no UOM yet, so the caller falls back to the normal base-unit path.
        /// </summary>
        private static bool PerformCPMException(UOMDatabase afUOMDatabase, Unit cpmUnit, Unit hertzUnit, CultureInfo afCulture)
        {
            // getting hertz from the UOM database
            UOM afHertzUom = GetUnitOfMeasure(hertzUnit.Name, hertzUnit.Description, afUOMDatabase, afCulture);
            if (afHertzUom != null)
            {
                cpmUnit.Gain = cpmUnit.Gain / hertzUnit.Gain;
                cpmUnit.Offset = cpmUnit.Offset - hertzUnit.Offset;
                AddUnitToUomDatabase(cpmUnit, afHertzUom.Class, afHertzUom, afCulture);
                return true;
            }
            
            return false;
        }

        /// <summary>
        /// Adds each non-integrated unit that has no UOM yet, under the class of its base UOM. A
        /// missing base UOM throws BaseUomMissingException, so AddBaseUnitsToUomDatabase has to run
        /// first.
        /// </summary>
        private static void AddUnitsToUomDatabase(UOMDatabase afUOMDatabase, List<Unit> units, CultureInfo afCulture)
        {
            foreach (Unit mUnit in units)
            {
                if (mUnit.IsIntegrated == false)
                {
                    UOM afUom = GetUnitOfMeasure(mUnit.Name, mUnit.Description, afUOMDatabase, afCulture);

                    if (afUom != null)
                    {
                        continue;
                    }

                    // Name and description are both compared, ignoring case, against the fixed
                    // text, and hertz is looked up the same way among the same units.
                    if (string.Compare(mUnit.Name, "cycle per minute", true) == 0 || string.Compare(mUnit.Description, "cycle per minute", true) == 0)
                    {
                        var hertzUnit = units.FirstOrDefault(u => string.Compare(u.Name, "hertz", true) == 0 || string.Compare(u.Description, "hertz", true) == 0);
                        if (PerformCPMException(afUOMDatabase, mUnit, hertzUnit, afCulture))
                        {
                            continue;
                        }
                    }

                    string scaleBaseUnitName = mUnit.BaseUnit.Name;
                    string scaleBaseUnitDescription = mUnit.BaseUnit.Description;
                    // Find the base unit of measure and matching base unit.  (Take first found if more than one.)
                    UOM baseUom = GetUnitOfMeasure(scaleBaseUnitName, scaleBaseUnitDescription, afUOMDatabase, afCulture);
                    if(baseUom == null)
                    {
                        throw new BaseUomMissingException(string.Format("{0}: {1}", scaleBaseUnitName, scaleBaseUnitName.TranslateGeneratedString(afCulture)));
                    }
                    // Finds the database's own UOM entry whose abbreviation and name exactly equal
                    // those of the matched base UOM, and uses its class for the new unit.
                    var afUomBaseDefinition = afUOMDatabase.UOMs.FirstOrDefault(myUom => myUom.Abbreviation == baseUom.Abbreviation && myUom.Name == baseUom.Name);
                    if (afUomBaseDefinition == null)
                    {
                        throw new BaseUomMissingException(string.Format("{0}: {1}", scaleBaseUnitName, scaleBaseUnitName.TranslateGeneratedString(afCulture)));

                    }
                    AddUnitToUomDatabase(mUnit, afUomBaseDefinition.Class, afUomBaseDefinition, afCulture);
                }
            }
        }

        /// <summary>
        /// Makes sure a UOM exists for each distinct base-unit name, either as a UOM derived from a
        /// unit of the same group that is already known, or as a new class built on the base unit.
        /// </summary>
        private static void AddBaseUnitsToUomDatabase(UOMDatabase afUOMDatabase, IStore templateStore, List<Unit> units, List<string> baseUnitNames, CultureInfo afCulture)
        {
            foreach (var baseUnitName in baseUnitNames)
            {
                // Commit the pending unit addition and refresh the UOM list. This is required when multiple units
                // are added since the second added unit is based off the first. Failing to commit between additions
                // results in the addition of the second unit failing
                afUOMDatabase.ApplyChanges();
                afUOMDatabase.Refresh();

                // First throws if no unit's translated name matches the base name, so each base
                // unit must itself be one of the loaded units.
                var baseUnit = units.First(mu => string.Compare(mu.Name.TranslateGeneratedString(afCulture), baseUnitName, true) == 0);
                UOM afBaseUom = GetUnitOfMeasure(baseUnit.Name, baseUnit.Description, afUOMDatabase, afCulture);

                if (afBaseUom == null)
                {
                    // These are the units measured against this base; the first non-integrated one
                    // already in the database becomes the reference.
                    var possibleUnitsForUnitGroup = units
                        .Where(mu => string.Compare(mu.BaseUnit.Name.TranslateGeneratedString(afCulture), baseUnitName, true) == 0).ToList();

                    Unit refUnit = null;
                    foreach (var possibleUnit in possibleUnitsForUnitGroup)
                    {
                        if (!possibleUnit.IsIntegrated)
                        {
                            afBaseUom = GetUnitOfMeasure(possibleUnit.Name, possibleUnit.Description, afUOMDatabase, afCulture);
                            if (afBaseUom != null)
                            {
                                refUnit = possibleUnit;
                                break;
                            }
                        }
                    }

                    if (afBaseUom != null)
                    {
                        // Re-expresses the base unit against the found unit: a base gain of 1 with
                        // a reference gain of 1000 becomes 0.001, and the reference offset is
                        // subtracted.
                        baseUnit.Gain = baseUnit.Gain / refUnit.Gain;
                        baseUnit.Offset = baseUnit.Offset - refUnit.Offset;
                        AddUnitToUomDatabase(baseUnit, afBaseUom.Class, afBaseUom, afCulture);
                    }
                    else
                    {
                        // Takes the first non-private unit set containing the base unit, skipping
                        // the two named sets by a case-insensitive match; its translated name
                        // becomes the class name.
                        UnitSet mUs = templateStore.All<UnitSet>(new UnitSet())
                            .Where(us => !us.IsPrivate)
                            .ToList()
                            .FirstOrDefault(us => us.Units.Contains(baseUnit) && string.Compare(us.Name, "PV Measurements", true) != 0 && string.Compare(us.Name, "Generic Dynamic", true) != 0);

                        // Select an appropriate name for the Group
                        var groupName = $"{baseUnit.Description.TranslateGeneratedString(afCulture)} {"Class".Translate(afCulture)}";
                        if (mUs != null)
                        {
                            groupName = mUs.Name.TranslateGeneratedString(afCulture);
                        }

                        // Add the Group
                        AddUnitGroupToUomDatabase(afUOMDatabase, groupName, baseUnit, afCulture);
                    }
                }
            }

            // A last apply and refresh makes the final base unit visible to the lookups in
            // AddUnitsToUomDatabase.
            afUOMDatabase.ApplyChanges();
            afUOMDatabase.Refresh();
        }

        /// <summary>
        /// Adds a class whose base UOM takes the translated description and name. A taken group
        /// name gets a numeric suffix: with Pressure and Pressure1 present, Pressure2 is used.
        /// </summary>
        private static UOMClass AddUnitGroupToUomDatabase(UOMDatabase afUOMDatabase, string unitGroupName, Unit baseUnit, CultureInfo afCulture)
        {
            var description = baseUnit.Description.TranslateGeneratedString(afCulture);
            var name = baseUnit.Name.TranslateGeneratedString(afCulture);

            if (afUOMDatabase.UOMClasses.Contains(unitGroupName))
            {
                int index = 1;
                string possibleUnitGroupName = unitGroupName + index.ToString();
                while (afUOMDatabase.UOMClasses.Contains(possibleUnitGroupName))
                {
                    index++;
                    possibleUnitGroupName = unitGroupName + index.ToString();
                }
                unitGroupName = possibleUnitGroupName;
            }

            Log.AtInfo($"Adding Unit Group: {unitGroupName} with base unit: {description} ({name})");
            return afUOMDatabase.UOMClasses.Add(unitGroupName, description, name);
        }

        /// <summary>
        /// Creates the UOM in the given class, with the translated description and name as its
        /// first two arguments and the unit's gain and offset as the factor and offset against
        /// referenceUom. It then rewrites the formula, with the translated name as abbreviation.
        /// </summary>
        private static UOM AddUnitToUomDatabase(Unit unit, UOMClass unitGroup, UOM referenceUom, CultureInfo afCulture)
        {
            var description = unit.Description.TranslateGeneratedString(afCulture);
            var name = unit.Name.TranslateGeneratedString(afCulture);

            Log.AtInfo($"Adding UOM: {description} ({name}) to group: {unitGroup.Name}");

            var newUom = unitGroup.UOMs.Add(description, name, referenceUom, (double)unit.Gain, (double)unit.Offset);

            UpdateUomFormula(unit, null, referenceUom, name, newUom);
           
            return newUom;
        }

        /// <summary>
        /// Only UOMs that already have a from or to formula are rewritten; factor-based UOMs return
        /// unchanged.
        /// </summary>
        private static void UpdateUomFormula(Unit unit, Unit refUnit, UOM referenceUom, string abbreviation, UOM uom)
        {
            if (uom.RefFormulaFrom.IsNullOrEmpty() && uom.RefFormulaTo.IsNullOrEmpty())
            {
                return;
            }

            float gain = unit.Gain;
            float offset = unit.Offset;

            // With a reference unit and zero offset, gain becomes the unit's conversion of 1 into
            // that unit rather than its stored gain.
            if (refUnit != null && offset == 0)
            {
                gain = unit.ConvertTo(1f, refUnit);
            }

            if (abbreviation.IsNullOrEmpty())
            {
                abbreviation = uom.Abbreviation;
            }

            // en-US formatting keeps a period as the decimal mark in the formula text, for example
            // 0.5 rather than 0,5.
            var invariantLocale = new CultureInfo("en-US");
            // With gain 2, offset 3, reference abbreviation m and abbreviation x, this gives "m /
            // 2 + 3" and "(x - 3) * 2".
            var toFormula = referenceUom.Abbreviation + " / " + gain.ToString(invariantLocale) + " + " +
                            offset.ToString(invariantLocale);
            var fromFormula = "(" + abbreviation + " - " + offset.ToString(invariantLocale) + ") * " +
                              gain.ToString(invariantLocale);

            uom.UpdateFormula(referenceUom, toFormula, fromFormula);
        }

        /// <summary>
        /// Returns null when the database is null or nothing matches. Both strings are translated
        /// and normalized; the database side is only normalized.
        /// </summary>
        public static UOM GetUnitOfMeasure(string unitName, string unitDescription, UOMDatabase uomDatabase, CultureInfo culture)
        {
            UOM uomResult = null;
            if (uomDatabase != null)
            {
                var translatedUnitName = TranslateUnitString(unitName, culture);
                var translatedUnitDesc = TranslateUnitString(unitDescription, culture);
                string intNotation = "IntegrationUnitNotation".Translate(culture);
                string intAbbNotation = "IntegrationUnitAbbreviationNotation".Translate(culture);
                int idx = translatedUnitDesc.IndexOf(intNotation);
                int abbIdx = translatedUnitName.IndexOf(intAbbNotation);
                // Cuts the integration notation and what follows only when it appears after
                // position 0; found at 0 or not found leaves the string whole.
                if (abbIdx > 0)
                {
                    translatedUnitName = translatedUnitName.Substring(0, abbIdx).Trim();
                }
                if (idx > 0)
                {
                    translatedUnitDesc = translatedUnitDesc.Substring(0, idx).Trim();
                }
                // The first UOM in database order whose name or abbreviation equals the unit's
                // name or description, ignoring case, is returned.
                uomResult = uomDatabase.UOMs.FirstOrDefault(uom =>
                {
                    // There has been an issue where a customer changed the PI UOM that was bound to the
                    // Setpoint property parameter to be another UOM that matched the group and factor definition.
                    // This results in the UOM name / abbreviation not matching the default UOMs in the UOM DB.
                    if (string.Equals(uom.Name.FullNormalize(), translatedUnitName, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(uom.Abbreviation.FullNormalize(), translatedUnitName, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(uom.Name.FullNormalize(), translatedUnitDesc, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(uom.Abbreviation.FullNormalize(), translatedUnitDesc, StringComparison.OrdinalIgnoreCase)
                        )
                    {
                        // A UOM with no factor and no usable reference factor is accepted only if
                        // it has both formulas.
                        if (uom.Factor == 0d && (uom.RefUOM == null || uom.RefFactor == 0d))
                        {
                            // we need to get sure with formulas and references
                            return uom.RefFormulaFrom.IsNotNullOrEmpty() && uom.RefFormulaTo.IsNotNullOrEmpty();
                        }

                        return true;
                    }

                    return false;
                });
            }
            return uomResult;
        }

        public static string TranslateUnitString(string unitString, CultureInfo culture)
        {
            return unitString.TranslateGeneratedString(culture).FullNormalize();
        }

        /// <summary>
        /// Uses the current culture rather than a passed one. A failure on one unit is logged and
        /// the loop goes on; CheckIn runs once after all units.
        /// </summary>
        public static void UpdateUOMFormulas(UOMDatabase afUOMDatabase, IStore templateStore)
        {
            try
            {
                List<Unit> mUnits = templateStore.All<Unit>(new Unit()).ToList();
                foreach (Unit mUnit in mUnits)
                {
                    try
                    {
                        if (mUnit.IsIntegrated == false)
                        {
                            CultureInfo afCulture = CultureInfo.CurrentCulture;
                            UOM uomResult = GetUnitOfMeasure(mUnit.Name, mUnit.Description, afUOMDatabase, afCulture);
                            if (uomResult != null && uomResult.RefUOM != null)
                            {
                                // The reference unit must match the ref UOM's name or abbreviation
                                // exactly, including case, by its translated name or description.
                                var refUnit = mUnits.FirstOrDefault(u => {
                                    var refName = u.Name.TranslateGeneratedString(afCulture);
                                    var refDescription = u.Description.TranslateGeneratedString(afCulture);
                                    return String.Compare(refName, uomResult.RefUOM.Name) == 0 ||
                                           String.Compare(refName, uomResult.RefUOM.Abbreviation) == 0 ||
                                           String.Compare(refDescription, uomResult.RefUOM.Name) == 0 || 
                                           String.Compare(refDescription, uomResult.RefUOM.Abbreviation) == 0;
                                });

                                if(refUnit != null)
                                {
                                    // try to fix the UOM formula
                                    UpdateUomFormula(mUnit, refUnit, uomResult.RefUOM, uomResult.Abbreviation, uomResult);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        e.Log($"Failed to update unit: {mUnit.PrettyPrint()}");
                    }
                }
                afUOMDatabase.CheckIn();
            }
            catch (Exception e)
            {
                // Catches failures in loading the units or in CheckIn; these are logged and not
                // rethrown.
                e.Log($"Failed to Update UOM Formula");
            }
        }
    }
}
