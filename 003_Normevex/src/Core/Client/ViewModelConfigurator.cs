/*
 * Applies text commands of the form "NameId.Property=value" to the view models whose NameId
 * matches, setting the property by reflection. A raw command string is split into quoted segments
 * followed by space-separated tokens. Values are converted to enums, to DateTime (from ticks or
 * from a string carrying a culture and time zone encoding), or through Convert.ChangeType.
 */
using Normevex.Core.Extensions;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace Normevex.Core.Client
{
    public class ViewModelConfigurator
    {
        public ViewModelConfigurator(IEnumerable<ViewModel> viewModels)
        {
            ViewModels = viewModels;
        }

        public IEnumerable<ViewModel> ViewModels { get; set; }

        /// <summary>
        /// Everything from the first '"' to the end counts as the quoted region. Splitting it on
        /// '"' keeps each non-blank segment untrimmed. For `a=1 "b=x y" c=2` the segments are "b=x
        /// y" and " c=2", and the remainder is "a=1 ".
        /// </summary>
        private static List<string> GetQuotedCommands(string commands, out string remainder)
        {
            int start = commands.IndexOf('"');
            if (start < 0)
            {
                remainder = commands;
                return new List<string>();
            }

            string quoted = commands.Substring(start, commands.Length - start);
            var timeCommands = new List<string>();
            quoted.Split('"').ToList().ForEach(splitItem =>
            {
                if (splitItem.Trim().IsNotNullOrEmpty())
                {
                    timeCommands.Add(splitItem);
                }
            });

            remainder = commands.Replace(quoted, "");
            return timeCommands;
        }

        /// <summary>
        /// Quoted segments come first in the result, then the unquoted tokens in their original
        /// order.
        /// </summary>
        public List<string> GetCommandList(string commands)
        {
            string remainder;
            List<string> result = GetQuotedCommands(commands, out remainder);

            // Splitting on single spaces leaves empty entries for repeated spaces, and those are
            // dropped.
            string[] notQuoted = remainder.Split(' ').Where(item => item.IsNotNullOrEmpty()).ToList().ToArray();
            result.AddRange(notQuoted);
            return result;
        }

        /// <summary>
        /// Uses the first command that contains arg anywhere in its text. A missing command, a
        /// command without exactly one '=', or a parse error all return DateTime.MinValue, and
        /// parse errors are also logged.
        /// </summary>
        public static DateTime GetTimeValue(string[] commands, string arg)
        {
            DateTime returnTime = DateTime.MinValue;
            try
            {
                string timeCommand = commands.FirstOrDefault(s => s.Contains(arg));
                if (timeCommand.IsNotNull())
                {
                    string[] timeArgParts = timeCommand.Split('=');
                    if (timeArgParts.Length == 2)
                    {
                        returnTime = GetTimeFromString(timeArgParts[1]);
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to get time value.");
            }

            return returnTime;
        }

        /// <summary>
        /// A command is skipped when it lacks exactly one '=' or its key lacks exactly one '.', so
        /// values containing '=' are never applied. A command is also skipped when no view model
        /// has that NameId. Conversion errors from SetProperty are not caught here.
        /// </summary>
        public void Configure(string[] commands)
        {
            foreach (string strCommand in commands)
            {
                string[] parts;

                string[] commandParts = strCommand.Split('=');
                if (commandParts.Length == 2)
                {
                    parts = commandParts[0].Split('.');
                    if (parts.Length == 2)
                    {
                        var vm = ViewModels.FirstOrDefault(v => v.NameId == parts[0]);
                        if (vm != null)
                        {
                            SetProperty(parts[1], commandParts[1], vm);
                        }
                    }
                }
            }
        }

        public static void SetProperty(string propertyName, string value, object module)
        {
            if (module == null)
            {
                return;
            }

            // Looks up a public instance property by its exact, case-sensitive name.
            var prop = module.GetType().GetProperty(propertyName);
            if (prop == null)
            {
                Log.AtDebug("Unknown configuration key value pair " + propertyName);
                return;
            }

            if (prop.PropertyType.IsEnum)
            {
                // Enum.Parse here is case-sensitive and throws on an unknown name.
                prop.SetValue(module, Enum.Parse(prop.PropertyType, value), null);
            }
            else if (prop.PropertyType == typeof(DateTime))
            {
                var time = GetTimeFromString(value);
                prop.SetValue(module, time, null);
            }
            else
            {
                // Convert.ChangeType parses using the current culture.
                prop.SetValue(module, Convert.ChangeType(value, prop.PropertyType), null);
            }
        }

        private static DateTime GetTimeFromString(string timevalue)
        {
            DateTime time;
            // When IsNumeric accepts the text, it is read as a tick count with UTC kind, so "0"
            // gives tick zero.
            if (timevalue.IsNumeric())
            {
                time = new DateTime(Convert.ToInt64(timevalue), DateTimeKind.Utc);
            }
            else
            {
                string culture = timevalue.DecodeCulture();
                string timeZone = timevalue.DecodeTimezone();
                string clean = timevalue.RemoveEncodeCultureAndTimezone();
                if (timeZone == "UTC")
                {
                    // AssumeUniversal without AdjustToUniversal makes DateTime.Parse return the
                    // equivalent local time.
                    time = DateTime.Parse(clean, new CultureInfo(culture), DateTimeStyles.AssumeUniversal);
                }
                else
                {
                    time = DateTime.Parse(clean, new CultureInfo(culture), DateTimeStyles.AssumeLocal);
                }
            }

            return time;
        }
    }
}
