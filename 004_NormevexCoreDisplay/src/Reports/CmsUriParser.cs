using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.CoreDisplay.Interfaces;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Domain.CMS;

namespace Normevex.CoreDisplay.Reports
{
    public class CmsUriParser
    {
        public const string Unit = "unit";
        public const string SubUnit = "subunit";
        public const string Order = "order";
        private IProvider provider;


        public CmsUriParser(IProvider provider)
        {
            this.provider = provider;
        }

        public Location ParseRelative(Location root, string uri)
        {
            Location target = null;
            // skip rel#!#
            string[] portions = uri.Substring(6).Split('?');
            string[] path_components = portions[0].Split('/');
            // walk it
            target = ParserPath(root, target, path_components);

            // When arguments are present the plot types are reset and rebuilt only from "type="
            // arguments.
            if (target != null && portions.Length > 1)
            {
                target.Types = (int)PlotTypes.NoPlot;
                ParseArguments(target, portions[1]);
            }
            return target;
        }

        public string GetNaturalKey(string uri)
        {
            string result = string.Empty;
            // only support one place for now - attachments pass in the empty string
            if (uri.Contains('?'))
            {
                var arguments = uri.Split('?')[1];
                var args = arguments.Split('&');
                // The key concatenates unit, subunit and order with no separator; a missing order
                // becomes "0.0" and a subunit of "None" adds nothing, e.g. "unit=A&subunit=None"
                // gives "A0.0".
                result += AppendValue(args, Unit);
                result += AppendValue(args, SubUnit, string.Empty, "None");
                result += AppendValue(args, Order, "0.0");
            }

            return result;
        }

        /// <summary>
        /// The Filters are based on From strategies - we default to Direct
        /// </summary>
        /// <param name="uri"></param>
        /// <returns></returns>
        public string[] GetFilters(string uri)
        {
            List<string> result = new List<string>();
            // only support one place for now - attachments pass in the empty string
            if (uri.Contains('?'))
            {
                var arguments = uri.Split('?')[1];
                var args = arguments.Split('&');
                foreach (var arg in args)
                {
                    // Matched by substring, so any argument containing "filter" or "order" adds
                    // its value; without one, "Direct" is returned.
                    if (arg.Contains("filter"))
                    {
                        result.Add(arg.Split('=')[1]);
                    }
                    else if (arg.Contains(Order))
                    {
                        result.Add(arg.Split('=')[1]);
                    }
                }
            }
            if (result.Count == 0)
                return new[] { "Direct" };

            return result.ToArray();
        }

        private string AppendValue(string[] args, string parameter, string defaultValue = "", string ignore = "")
        {
            var result = string.Empty;
            // Matched by prefix, so "unit" also matches a "unitX=" argument; the first match wins.
            var arg = args.FirstOrDefault(x => x.StartsWith(parameter));
            if (arg != null)
            {
                var value = arg.Split('=');
                if (value.Length > 1 && (ignore == "" || ignore != value[1]))
                {
                    result += value[1];
                }
            }
            else
            {
                result += defaultValue;
            }

            return result;
        }

        /// <summary>
        /// Path can be relative/
        /// So may need to navigate it from there
        /// </summary>
        /// <param name="root"></param>
        /// <param name="result"></param>
        /// <param name="path_components"></param>
        private Location ParserPath(Location root, Location result, string[] path_components)
        {
            // A single component means the root itself; otherwise the following components are
            // appended with backslashes to the root's path and looked up as an element.
            if (path_components.Length == 1)
            {
                result = root;
            }
            else
            {
                // need to resolve from root
                string target = provider.GetPath(root.AssetId, false);
                for (int i = 1; i < path_components.Length; i++)
                {
                    target = target + "\\" + path_components[i];
                }
                result = provider.GetElement(target);
            }
            return result;
        }


        /// <summary>
        /// Right now only one type
        /// Extend as needed using a switch
        /// </summary>
        /// <param name="location"></param>
        /// <param name="args"></param>
        private void ParseArguments(Location location, string args)
        {
            // Right now only able to switch one bit so avoid complexity
            foreach (string value in args.Split('&'))
            {
                string[] components = value.Split('=');
                if (components[0] == "type")
                {
                    PlotTypes theType = PlotTypes.Trend;
                    // Unparsable type names are skipped, leaving the flags unchanged.
                    if (Enum.TryParse(components[1], out theType))
                        location.Types = location.Types.SetFlag(theType);
                }
            }
        }
    }
}
