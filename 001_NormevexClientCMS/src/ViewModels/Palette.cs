/*
 * Supplies colour values, stored as long, for plot elements and traces, read once from the
 * preferences store when constructed. The Theme preference's IsSelected flag picks whether entries
 * of type LightPalette or Palette apply. Named colours fill single fields, and every matching
 * TraceColor entry joins the trace colour set. Get cycles through that set, while
 * GetNextUnusedColor picks its least-used entry. Read failures are logged and leave the fields at
 * their initial values, and the trace set always ends up with at least one entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;

namespace Normevex.Client.CMS.ViewModels
{
    public class Palette
    {
        private int color;
        private readonly long speedColor = 255;
        private readonly long timelineColor = 4042322175;
        private readonly long performanceCurveColor = 4278190335;
        private readonly long performanceLabelColor = 4278190335;
        private readonly long performanceScl = 4278190335;
        private readonly long performanceSll = 4278190335;
        private readonly long cursorColor = 4289014314;

        private readonly List<long> colorSet = new List<long>();

        public Palette()
        {
            try
            {
                var preferencesStore = Core.Client.Helpers.All.AllStores[Stores.Preferences];
                var controlPreference = ((IStoreQuery)preferencesStore).All(new ControlPreference())
                    .ToList();
                if (controlPreference.IsNullOrEmpty())
                {
                    // Returning here still runs the finally block, so the trace set gets its
                    // single fallback value.
                    return;
                }
                // First throws if no Theme preference exists, and the outer catch logs it, leaving
                // every colour at its initial value.
                var themePreference = controlPreference.First(p => p.PreferenceType == "Theme");
                var paletteNameId = themePreference.IsSelected
                    ? "LightPalette"
                    : "Palette";
                var preferencesList = controlPreference.Where(c=> c.PreferenceType == paletteNameId && c.Name == "TraceColor").ToList();

                // Lookups run in order and stop at the first missing name. Fields set before it
                // keep the preference value, later ones keep their initial value, and trace
                // colours are still read.
                try
                {
                    speedColor = controlPreference.First(c => c.Name == "Speed" && c.PreferenceType == paletteNameId).Value;
                    timelineColor = controlPreference.First(c => c.Name == "Timeline" && c.PreferenceType == paletteNameId).Value;
                    performanceCurveColor = controlPreference.First(c => c.Name == "PerformanceCurve" && c.PreferenceType == paletteNameId).Value;
                    performanceScl = controlPreference.First(c => c.Name == "SCL" && c.PreferenceType == paletteNameId).Value;
                    performanceSll = controlPreference.First(c => c.Name == "SLL" && c.PreferenceType == paletteNameId).Value;
                    performanceLabelColor = controlPreference.First(c => c.Name  == "PerformanceLabel" && c.PreferenceType == paletteNameId).Value;
                    cursorColor = controlPreference.First(c => c.Name == "CursorForeground" && c.PreferenceType == paletteNameId).Value;
                }
                catch (Exception e)
                {
                    e.Log("Failed to get colors");
                }
                colorSet = preferencesList.Select(c => c.Value).ToList();
            }
            catch (Exception e)
            {
                e.Log("Failed to get colors");
            }
            finally
            {
                if (colorSet.Count == 0)
                {
                    colorSet = new List<long> { 255 };
                }
            }
        }

        /// <summary>
        /// Returns trace colours in turn, e.g. with three colours the sequence is 0, 1, 2, 0, 1, 2.
        /// </summary>
        public long Get()
        {
            var c = color;
            c = c >= colorSet.Count ? 0 : c;
            // The index advances after the read and wraps to 0 past the last entry, so with one
            // colour every call returns it.
            color = color >= colorSet.Count - 1 ? 0 : color + 1;
            return colorSet[c];
        }

        public long GetNextUnusedColor(IList<long> usedColorBrushList)
        {
            var newColor = colorSet.Count > 0 ? colorSet[0] : 0;
            var found = false;
            int count = 0;
            // The usage threshold rises from zero until some colour is used at most count times,
            // and the first such colour in set order wins. For example, with set A, B and used A,
            // A, B, count 0 finds none and count 1 finds B.
            while (!found)
            {
                // A negative index means no colour is used at most count times yet.
                var unused = colorSet.FindIndex(c => count >= usedColorBrushList.Count(used => used == c));
                if (unused >= 0)
                {
                    newColor = colorSet[unused];
                    found = true;
                }
                count++;
            }
            return newColor;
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

        public long GetCursorColor()
        {
            // Cursor colour is read last, so any earlier missing palette name leaves it at its
            // initial value.
            return cursorColor;
        }
    }
}
