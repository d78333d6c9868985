/*
 * Builds the picker's color list. It copies the base palette's names and colors, appends seven
 * named system colors, then replaces Palette with the same colors under translated names.
 * Translation uses a dictionary from cleaned resource keys to English names, which is searched by
 * value for each color.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Normevex.Core.Extensions;
using Mindscape.WpfElements;
using Setpoint.Core.Domain;

namespace Normevex.Client.CMS.Windows
{
    public class SetpointColorPicker : ColorPicker
    {
        /// <summary>
        /// Keeps the untranslated names after construction, while Palette ends up holding the
        /// translated ones.
        /// </summary>
        public readonly List<NamedColor> EnglishPalette = new List<NamedColor>();
        public SetpointColorPicker()
        {
            // Palette still holds the base class's colors at this point; it has to be copied
            // before the assignment at the end replaces it.
            foreach (var palt in Palette)
            {
                EnglishPalette.Add(new NamedColor(palt.Name, palt.Color));
            }

            // Because we really need more colour options for the plot lines
            AddCustomColor("MediumVioletRed");
            AddCustomColor("DarkGoldenrod");
            AddCustomColor("Chocolate");
            AddCustomColor("LimeGreen");
            AddCustomColor("Gray");
            AddCustomColor("LightSeaGreen");
            AddCustomColor("MediumPurple");


            // Available colors for current display
            var localizedPalette = new List<NamedColor>();
            var localizableColor = GetPaletteStringKeyValues(EnglishPalette);
            foreach (var palt in EnglishPalette)
            {
                var lcName = GetLocalizedColorName(palt.Name, localizableColor);
                var lcNamedColor = new NamedColor(lcName, palt.Color);
                localizedPalette.Add(lcNamedColor);
            }
            

            this.Palette = localizedPalette;
        }
        private void AddCustomColor(string customColor)
        {
       
            // Converts a known color name, e.g. Chocolate, through System.Drawing into a WPF
            // Color, channel by channel, alpha included.
            var namedColor = new NamedColor(
                           customColor,
                           new Color
                           {
                               R = System.Drawing.Color.FromName(customColor).R,
                               G = System.Drawing.Color.FromName(customColor).G,
                               B = System.Drawing.Color.FromName(customColor).B,
                               A = System.Drawing.Color.FromName(customColor).A
                           });
            EnglishPalette.Add(namedColor);
        }
        public static string GetLocalizedColorName(string englishName, Dictionary<string, string> localizableKeysAndValues)
        {
            // A search by value: the first key whose English name matches wins, so each lookup
            // scans the whole dictionary.
            var entry = localizableKeysAndValues.FirstOrDefault(reverseLookup => reverseLookup.Value == englishName);

            // When nothing matches, FirstOrDefault on a dictionary yields a default pair whose key
            // is null, so this test detects a miss.
            if (entry.Key != null)
            {
                return entry.Key.Translate();
            }

            // An unmatched name gets this fixed text in the palette instead of its English name.
            return "! No Entry, go back to start!";
        }
        public static Dictionary<string, string> GetPaletteStringKeyValues(IList<NamedColor> palette)
        {
            var output = new Dictionary<string, string>();
            foreach (var namedColour in palette)
            {
                var prefix = "Gen_";
                var key = namedColour.Name.RemoveSpecialCharacters(prefix);
                // Only the first name for a given key is kept, so a later color whose name cleans
                // to the same key has no entry to match by value.
                if (!output.ContainsKey(key))
                {
                    output.Add(key, namedColour.Name);
                }
            }
            return output;
        }
    }
}
