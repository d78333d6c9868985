using Normevex.CoreDisplay.ViewModels;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.Core;

namespace Normevex.Client.CMS.ViewModels
{
    /// <summary>
    /// Holds the theme toggle preference and, when it flips, remaps stored trace colours between
    /// the dark and light palettes.
    /// </summary>
    public class ThemeViewModel : ControlPreferenceViewModel
    {
        private readonly ControlPalette palette;
        private readonly IStore edit;

        public ThemeViewModel(IStore store, ControlPalette palette, IStore edit)
            : base(store, "Theme", "Theme | TTALightPalette | LightPalette")
        {
            this.palette = palette;
            this.edit = edit;
        }

        protected override void OnItemsLoaded()
        {
            base.OnItemsLoaded();
            UpdateTheme();
        }

        /// <summary>
        /// Make a minimal update of local variables to make bindings notify the change of the Theme.
        /// To notify the Control Preference have been updated, the UpdateThemeCommand in ControlPreferenceViewModel should be called as well.
        /// </summary>
        public void UpdateTheme()
        {
            // The first item is taken as the theme toggle, so an empty list has nothing to read.
            if (Items.Count == 0)
            {
                return;
            }

            var isCurrentThemeLight = Items.Select(x => x as ControlPreference).First().IsSelected;

            // Comparing with the cached isLightTheme keeps reloads and repeated updates from
            // remapping colours that were already converted.
            if (Items.Count > 0 && isCurrentThemeLight != isLightTheme)
            {
                isLightTheme = isCurrentThemeLight;
                // The palette is deactivated during remapping and reactivated afterwards, around
                // the category change and the batch trace update.
                palette.Active = false;
                SetCategory();
                MapExistingColors();
                palette.Active = true;
            }
        }

        public void MapExistingColors()
        {
            // Make a dict for easy lookup
            var dict = this.GetTraceColorConversionMapping();

            // Fetch the current trace colors from the database
            var updatedItems = edit.All(new Trace()).ToList();

            foreach (var item in updatedItems)
            {
                // Colours not found in the mapping, such as user-chosen ones, are left as they
                // are.
                if (dict.TryGetValue(item.LineColor, out long newColor))
                {
                    item.LineColor = newColor;
                }
                else
                {
                    Log.AtDebug("no line color match: " + item.TraceTitle);
                }
            }

            // Update the database
            edit.UpdateMany(updatedItems);
        }

        /// <summary>
        /// Make a mapping from from an existing color to another theme's color
        /// </summary>
        /// <returns>dictionary with ColorProperty-value as key and new value (color)</returns>
        public Dictionary<long, long> GetTraceColorConversionMapping()
        {
            // Fetch preferences
            var allControlPreferences = Store.All(new ControlPreference()).ToList();

            var dictMapping = new Dictionary<long, long>();

            // Make a dictionary that names the indexes of unique names for later look up
            var nameIndex = new Dictionary<string, int>();

            // Source and target depend on the new theme: switching to light maps dark values to
            // light ones, and the reverse.
            var fromThemes = isLightTheme ? allControlPreferences.Where(IsDarkTheme).ToList() : allControlPreferences.Where(IsLightTheme).ToList();
            var toThemes = isLightTheme ? allControlPreferences.Where(IsLightTheme).ToList() : allControlPreferences.Where(IsDarkTheme).ToList();

            // Check that the values are unique
            var fromHasUniqueValues = fromThemes.Select(cp => cp.Value).Distinct().Count() == fromThemes.Count;
            var toHasUniqueValues = toThemes.Select(cp => cp.Value).Distinct().Count() == toThemes.Count;

            // Duplicate values would make the value-keyed mapping ambiguous; later entries
            // overwrite earlier ones, so this is logged but not stopped.
            if (!fromHasUniqueValues || !toHasUniqueValues)
            {
                Log.AtError("Non-unique mapping between dark/light theme colors detected. This is probably caused by two color preferences (cf. ControlPreference) in one of the schemes mapping to the same color value");
            }

            foreach(var fromPref in fromThemes)
            {
                // Preferences sharing a name are paired by order of appearance: the second
                // "TraceColor" in the source maps to the second one in the target.
                int index = GetIndex(nameIndex, fromPref.Name);
                var toPref = toThemes.Where(t => t.Name == fromPref.Name).Skip(index).FirstOrDefault();
                if (toPref != null)
                {
                    dictMapping[fromPref.Value] = toPref.Value;
                }
                else
                {
                    Log.AtDebug("Unable to find matching trace color");
                }
            }

            return dictMapping;
        }

        /// <summary>
        /// Returns how often the name was seen before and counts this occurrence, e.g. 0, then 1,
        /// then 2 for the same name.
        /// </summary>
        private static int GetIndex(Dictionary<string, int> nameIndexMap, string name)
        {
            if (!nameIndexMap.TryGetValue(name, out int index))
            {
                nameIndexMap[name] = 0;
                index = 0;
            }

            nameIndexMap[name] = index + 1;
            return index;
        }

        /// <summary>
        /// Assumes a convention on the naming of ControlPreferences, especially regarding the suffix
        /// </summary>
        private static bool IsLightTheme(ControlPreference c)
        {
            return c.PreferenceType.Contains("LightPalette") && IsColor(c);
        }

        /// <summary>
        /// Assumes a convention on the naming of ControlPreferences, especially regarding the suffix
        /// </summary>
        private static bool IsDarkTheme(ControlPreference c)
        {
            // Any palette type not containing "LightPalette", such as "Palette" or "TTAPalette",
            // counts as dark.
            return !c.PreferenceType.Contains("LightPalette") && c.PreferenceType.Contains("Palette") && IsColor(c);
        }

        /// <summary>
        /// Assumes a convention on the naming of ControlPreferences, especially regarding the suffix
        /// </summary>
        private static bool IsColor(ControlPreference c)
        {
            return c.Name.Contains("TraceColor") || c.Name.Contains("Speed") || c.Name.Equals("Timeline");
        }

        protected override void OnUpdateComplete()
        {
            base.OnUpdateComplete();
            UpdateTheme();
        }

        private void SetCategory()
        {
            // If toggle value is not selected return first element, else return last element
            var toggle = Items.OfType<ControlPreference>().First(cp => cp.PreferenceType == "Theme");
            // The category string lists both the standard and the TTA palette for the chosen
            // theme.
            palette.Category = toggle.IsSelected ? "LightPalette | TTALightPalette" : "Palette | TTAPalette"; ;
        }

        /// <summary>
        /// Starts as light, so loading a dark selection triggers the first remap.
        /// </summary>
        private bool isLightTheme = true;
    }
}
