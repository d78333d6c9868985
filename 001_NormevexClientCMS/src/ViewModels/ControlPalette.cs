/*
 * Turns stored control preferences into application resources by decoding each preference value
 * into a color and writing it as a Color or a brush, depending on what already exists under the
 * preference name. When a theme type is set, a preference whose name carries the lower-case theme
 * prefix overrides the preference with the plain name. Loading the items, finishing an update and
 * each single preference change all go through UpdateResources, which then restarts every attached
 * page. A change to a trace color preference also recolors the traces in the edit store that used
 * the stored value.
 */
using Normevex.CoreDisplay.ViewModels;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Setpoint.Core.Extensions;

namespace Normevex.Client.CMS.ViewModels
{
    public class ControlPalette : ControlPreferenceViewModel
    {
        /// <summary>
        /// Null or empty turns theme overrides off; otherwise its lower-case form plus an
        /// underscore marks the names of override preferences.
        /// </summary>
        private readonly string themeType;

        /// <summary>
        /// Pages restarted after every resource update; null entries are skipped there.
        /// </summary>
        private readonly List<PageViewModel> pages = new List<PageViewModel>();

        private readonly IStore editStore;

        private ObservableCollection<Record> userItems;
        public ObservableCollection<Record> UserItems { get { return userItems; } set { Set(ref userItems, value, "UserItems"); } }

        public ControlPalette(IStore preferenceStore, IStore editStore, string nameId, string preferenceType, string themeType, params PageViewModel[] pageViewModels)
            : base(preferenceStore, nameId, preferenceType)
        {
            this.themeType = themeType;
            pages.AddRange(pageViewModels);
            this.editStore = editStore;
            UserItems = new ObservableCollection<Record>();

            RegisterChangeHandler(typeof(ControlPreference), OnControlPreferenceChange);
        }

        protected override void OnItemsLoaded()
        {
            base.OnItemsLoaded();
            UpdateResources(Items);
            // Matches only preferences named exactly "TraceColor", while the change handler reacts
            // to any name containing it.
            UserItems = new ObservableCollection<Record>(Items.OfType<ControlPreference>().Where(cp => cp.Name == "TraceColor"));
        }

        protected override void OnUpdateComplete()
        {
            base.OnUpdateComplete();
            UpdateResources(Items);
        }

        private bool OnControlPreferenceChange(Record record, PropertyChangedEventArgs args)
        {
            UpdateResources(new List<Record>() { record });
            ControlPreference pref = (ControlPreference)record;
            if (pref.Name.Contains("TraceColor"))
            {
                // The store's copy of the changed preference supplies the value that existing
                // trace colors are compared against.
                var prevPref = Store.Single((ControlPreference)record);
                UpdateTraces(pref, prevPref);
            }
            return false;
        }

        private void UpdateTraces(ControlPreference newPref, ControlPreference oldPref)
        {
            var allTraces = editStore.All(new Trace());
            var tracesToUpdate = new List<Trace>();
            foreach (var trace in allTraces)
            {
                // Only traces whose color equals that value exactly are recolored; every other
                // trace keeps its color.
                if (trace.LineColor == oldPref.Value)
                {
                    trace.LineColor = newPref.Value;
                    tracesToUpdate.Add(trace);
                }
            }

            // Matching traces are written back in one batch, and only when at least one of them
            // changed.
            if (tracesToUpdate.Any())
            { 
                editStore.UpdateMany(tracesToUpdate);
            }
        }

        private void UpdateResources(IEnumerable<Record> preferences)
        {
            // Keyed by the plain preference name, holding the value of its theme-prefixed
            // counterpart.
            var themeOverrides = new Dictionary<string,long>();
            if (!String.IsNullOrEmpty(themeType))
            {
                string themeIndicator = GetThemeIndicator();
                var items = preferences.Cast<ControlPreference>();

                // Overrides are looked for only among the preferences passed in, so a
                // single-record change finds none unless that one record is itself both names.
                var overridePreferences = items.Where(item => item.Name.Contains(themeIndicator));
                foreach (var overridePreference in overridePreferences)
                {
                    foreach (var item in items)
                    {
                        // Example: theme type "Dark" gives "dark_"; "dark_TraceColor" becomes
                        // "TraceColor" after the replace, so its value is used for the preference
                        // named "TraceColor".
                        if (overridePreference.Name.Replace(themeIndicator, "") == item.Name)
                        {
                            themeOverrides.Add(item.Name, overridePreference.Value);
                        }
                    }
                }
            }

            foreach (var v in preferences)
            {
                var pref = v as ControlPreference;
                try
                {
                    // TryFindResource returns whatever resource currently has the preference's
                    // name, or null, and its type decides which branch of UpdateResource runs.
                    UpdateResource(themeOverrides, pref.Name, pref.Value, Application.Current.TryFindResource(pref.Name));
                }
                catch (Exception e)
                {
                    // An error in one preference's update is logged under that preference's name
                    // before the loop moves on to the next preference.
                    e.Log("failed to update brush: " + pref.Name);
                }
            }

            // Each non-null page is restarted once per call, after all resources have been
            // written.
            pages.Where(p => p != null).Each(p => p.Restart());
        }

        private string GetThemeIndicator()
        {
            // Example: "Dark" yields "dark_".
            return themeType.ToLower() + "_";
        }

        private void UpdateResource(Dictionary<string, long> overrides, string prefName, long prefValue, object resource)
        {
            long overrideValue;
            // A theme override replaces the preference's own value before anything is written.
            if (overrides.TryGetValue(prefName, out overrideValue))
            {
                prefValue = overrideValue;
            }

            if (resource is Color)
            {
                // An existing Color is replaced in the main control's resources, not in the
                // application's.
                UI.Update(() => UI.MainControl.Resources[prefName] = prefValue.DecodeFromLong());
            }
            else if (resource is SolidColorBrush)
            {
                var brush = (SolidColorBrush)resource;
                try
                {
                    // A frozen brush cannot be modified, so it is only logged; the
                    // application-level resource below is still replaced.
                    if (!brush.IsFrozen)
                    {
                        UI.Update(() => brush.Color = prefValue.DecodeFromLong(), prefName);
                    }
                    else
                    {
                        Log.AtDebug("Brush is frozen, unable to update color: " + prefName);
                    }
                }
                catch (Exception ex)
                {
                    ex.Log("Failed to set color: " + prefName);
                }

                // A new brush is stored either way, replacing the one that was found.
                UI.Update(() => Application.Current.Resources[prefName] = GetBrush(prefValue));
            }
            else
            {
                // No usable resource exists: a name containing "Color" gets a Color, and any other
                // name gets a brush.
                if (prefName.Contains("Color"))
                {
                    UI.Update(() => Application.Current.Resources[prefName] = prefValue.DecodeFromLong());
                }
                else
                {
                    UI.Update(() => Application.Current.Resources[prefName] = GetBrush(prefValue));
                }
            }
        }

        private SolidColorBrush GetBrush(long longValue)
        {
            var brush = new SolidColorBrush(longValue.DecodeFromLong());
            // Byte 3 of the value's bytes (bits 24–31 on a little-endian machine) decides opacity:
            // 255 keeps the brush opaque, and for example 128 sets it to 0.5.
            if (BitConverter.GetBytes(longValue)[3] < 255)
            {
                brush.Opacity = 0.5;
            }

            return brush;
        }
    }
}
