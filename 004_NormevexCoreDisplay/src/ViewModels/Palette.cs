/*
 * Supplies colours, stored as long values, for traces and fixed chart elements, read from the
 * Preferences store. The constructor reads all ControlPreference records and picks a palette by
 * whether the Theme preference is selected. From that palette it overrides the fixed colours and
 * fills the trace colour set. Get cycles through the trace colours and Reset restarts the cycle,
 * while GetNextUnusedColor picks the least-used trace colour given a list of colours already in
 * use. The trace colour set holds at least one colour after construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Client;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;

namespace Normevex.CoreDisplay.ViewModels
{
    public class Palette
    {
        /// <summary>
        /// Defaults, kept for any colour the preference lookup does not reach.
        /// </summary>
        private readonly long speedColor = 0x000000FFL;
        private readonly long timelineColor = 0xF0F0F0FFL;
        private readonly long performanceCurveColor = 0xFF0000FFL;
        private readonly long performanceLabelColor = 0xFF0000FFL;
        private readonly long performanceScl = 0xFF0000FFL;
        private readonly long performanceSll = 0xFF0000FFL;
        private readonly long cursorColor = 0xFFA52A2AL;

        private readonly List<long> colorSet = new List<long>();

        public Palette()
        {
            try
            {
                var controlPreferences = Core.Client.Helpers.All.AllStores[Stores.Preferences].All<ControlPreference>(new ControlPreference()).ToList();
                // First throws when there is no Theme preference; the outer catch then leaves
                // colorSet empty and all fixed colours at their defaults.
                var palette = controlPreferences.First(p => p.PreferenceType == "Theme"); //get theme so we can determine what pallet of color we need
                var paletteNameId = palette.IsSelected ? "LightPalette" : "Palette"; // if the current theme is selected, this is what we are after
                var selectedPreferences = controlPreferences.Where(c => c.PreferenceType == paletteNameId && c.Name == "TraceColor").ToList();
                // Each First throws when its name is missing from the palette. Colours assigned
                // before that one keep their preference values and the rest keep their defaults,
                // while the trace set is still filled afterwards.
                try
                {
                    speedColor = controlPreferences.First(c => c.Name == "Speed" && c.PreferenceType == paletteNameId).Value;
                    timelineColor = controlPreferences.First(c => c.Name == "Timeline" && c.PreferenceType == paletteNameId).Value;
                    performanceCurveColor = controlPreferences.First(c => c.Name == "PerformanceCurve" && c.PreferenceType == paletteNameId).Value;
                    performanceScl = controlPreferences.First(c => c.Name == "SCL" && c.PreferenceType == paletteNameId).Value;
                    performanceSll = controlPreferences.First(c => c.Name == "SLL" && c.PreferenceType == paletteNameId).Value;
                    performanceLabelColor = controlPreferences.First(c => c.Name == "PerformanceLabel" && c.PreferenceType == paletteNameId).Value;
                    cursorColor = controlPreferences.First(c => c.Name == "CursorForeground" && c.PreferenceType == paletteNameId).Value;
                }
                catch (Exception e)
                {
                    e.Log("Failed to get colors");
                }

                colorSet = selectedPreferences.Select(c => c.Value).ToList();
            }
            catch (Exception e)
            {
                e.Log("Failed to get colors");
            }
            // If the control preferences fails, or there has been a preference screw up, just add a black pallet by default
            if (colorSet.Count == 0)
            {
                colorSet = new List<long>{0x000000FF};
            }
        }

        private int color;

        /// <summary>
        /// Round robin over the trace colours. Example with three colours: calls return indexes 0,
        /// 1, 2, then 0 again, because color wraps to 0 after reaching Count - 1. The lcv check
        /// falls back to index 0 if color is out of range.
        /// </summary>
        public long Get()
        {
            var lcv = color;
            lcv = lcv >= colorSet.Count ? 0 : lcv;
            color = color >= colorSet.Count - 1 ? 0 : color + 1;
            return colorSet[lcv];
        }

        /// <summary>
        /// Returns the first colour, in set order, that is used the fewest times in the list: count
        /// starts at 0 and grows until some colour appears at most count times. Example: set [A, B]
        /// with used [A, A, B] has no unused colour, so at count 1 B is chosen. The loop ends
        /// because the set is never empty after construction.
        /// </summary>
        public long GetNextUnusedColor(IList<long> usedColorBrushList)
        {
            var usedColor = colorSet.Count > 0 ? colorSet[0] : 0;

            var reusedColorFound = false;
            var count = 0;
            while (!reusedColorFound)
            {
                var newColorIndex = colorSet.FindIndex(color => count >= usedColorBrushList.Count(used => used == color));
                // A negative index means no colour is used at most count times yet.
                if (newColorIndex >= 0)
                {
                    usedColor = colorSet[newColorIndex];
                    reusedColorFound = true;
                }

                count++;
            }

            return usedColor;
        }

        public long GetSpeedColor()
        {
            return speedColor;
        }

        public long GetTimelineColor()
        {
            return timelineColor;
        }

        public long GetPerformanceCurveColor()
        {
            return performanceCurveColor;
        }

        public long GetPerformanceLabel()
        {
            return performanceLabelColor;
        }

        public long GetSCLColor()
        {
            return performanceScl;
        }

        public long GetSLLColor()
        {
            return performanceSll;
        }

        /// <summary>
        /// Makes the next Get start again at the first trace colour.
        /// </summary>
        public void Reset()
        {
            color = 0;
        }

        public long GetCursorColor()
        {
            return cursorColor;
        }
    }
}
