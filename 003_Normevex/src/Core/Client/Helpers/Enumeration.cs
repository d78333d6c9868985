using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Markup;
using Normevex.Core.Extensions;

namespace Normevex.Core.Client.Helpers
{
    /// <summary>
    /// XAML markup extension that lists the members of an enum as (name, value) pairs, the names
    /// translated unless Translate is false.
    /// </summary>
    public class Enumeration : MarkupExtension
    {
        public Enumeration()
        {
            Translate = true;
        }

        public Enumeration(Type type) : this()
        {
            Type = type;
        }

        public Type Type { get; set; }

        public bool Translate { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return BuildResult(Type, Translate);
        }

        /// <summary>
        /// One (name, value) pair per member of the enum, in declaration order; the names go
        /// through the string table when translate is true.
        /// </summary>
        public static List<Tuple<string, int>> BuildResult(Type enumType, bool translate = true)
        {
            return Enum.GetValues(enumType).Cast<object>()
                .Select(v => new Tuple<string, int>(
                    translate ? Enum.GetName(enumType, v).Translate() : Enum.GetName(enumType, v),
                    Convert.ToInt32(v)))
                .ToList();
        }

        /// <summary>
        /// The members of the enum under their own names.
        /// </summary>
        public static List<Tuple<string, int>> BuildResultUntranslated(Type enumType)
        {
            return BuildResult(enumType, false);
        }
    }
}
