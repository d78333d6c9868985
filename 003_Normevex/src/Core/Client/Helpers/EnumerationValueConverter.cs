/*
 * Converts between enum values and their names for WPF bindings, with the enum Type passed as the
 * converter parameter. Convert gives the member name, translated when UseTranslations is set.
 * ConvertBack parses a name directly or, with translations, maps displayed text back through a
 * reverse lookup that is built once per enum type and shared by every instance. Failures are
 * logged and answered with Binding.DoNothing, so the binding leaves its target or source
 * unchanged.
 */
using Normevex.Core.Extensions;
using System;
using System.Collections.Generic;
using System.Windows.Data;

namespace Normevex.Core.Client.Helpers
{
    public class EnumerationValueConverter : IValueConverter
    {
        public bool UseTranslations { get; set; }
        /// <summary>
        /// Maps enum type, then StringTable text, to the member's numeric value. Because it is
        /// static, each type's table is built once for the whole process.
        /// </summary>
        private static Dictionary<Type, Dictionary<String, int>> reverseLookupTable;
        public EnumerationValueConverter()
        {
            UseTranslations = false;
        }
        static EnumerationValueConverter()
        {
            reverseLookupTable = new Dictionary<Type, Dictionary<string, int>>();
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            Object result = Binding.DoNothing;

            if (value.IsNull())
                return result;

            try
            {

                // If parameter isn't a Type, type is null and GetName throws; the error is logged
                // and DoNothing is returned.
                Type type = parameter as Type;
                if (this.UseTranslations)
                    result = Enum.GetName(type, value).Translate();
                else
                    result = Enum.GetName(type, value);
            }
            catch (Exception e)
            {
                // Replaces a null parameter so the log line below can call ToString on it.
                parameter.IsNull().If(() => parameter = "NULL PARAMETER");
                Log.AtError("EnumerationValueConverter: ".AppendAfter(" Parameter: ")
                    .AppendAfter(parameter.ToString()).AppendAfter(Environment.NewLine)
                    .AppendAfter(e.Message));
            }

            return result;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            Object result = Binding.DoNothing;
            try
            {

                Type type = parameter as Type;

                if (value == null || type == null)
                {
                    Log.AtDebug("Enum Converter returnning Null, cause value or targettype is null");
                    return Binding.DoNothing;
                }

                if (!this.UseTranslations)
                    return Enum.Parse(type, value.ToString());

                // With translations, reverse mapping goes through StringTable text, so ConvertBack
                // expects the displayed string, not the raw member name.
                BuildLookup(type);

                // For example, a member Auto = 2 whose text is "Automatic" is stored as
                // "Automatic" → 2, and "2" parses back to Auto. Text with no entry, such as a raw
                // member name, leaves the source unchanged.
                if (!reverseLookupTable.ContainsKey(type) || !reverseLookupTable[type].ContainsKey(value.ToString()))
                {
                    Log.AtDebug("Enum Converter returnning Null");
                    result = Binding.DoNothing;
                }
                else
                    result = Enum.Parse(type, reverseLookupTable[type][value.ToString()].ToString());
            }
            catch (Exception e)
            {
                parameter.IsNull().If(() => parameter = "NULL PARAMETER");
                Log.AtError("EnumerationConverter: ".AppendAfter(" Parameter: ")
                    .AppendAfter(parameter.ToString()).AppendAfter(Environment.NewLine)
                    .AppendAfter(e.Message));
            }
            return result;
        }

        /// <summary>
        /// The table is filled only on first use for a type. Two members with the same StringTable
        /// text share a key, so the later member overwrites the earlier one. The (int) unboxing
        /// requires an enum whose underlying type is int.
        /// </summary>
        private void BuildLookup(Type type)
        {
            if (!reverseLookupTable.ContainsKey(type))
            {
                Log.AtDebug("Building reverse lookups for type " + type.Name);
                reverseLookupTable[type] = new Dictionary<string, int>();
                Array values = Enum.GetValues(type);
                foreach (Object o in values)
                {
                    String ky = StringTable.Get(Enum.GetName(type, o));
                    reverseLookupTable[type][ky] = (int)o;
                }
            }
        }

    }
}
