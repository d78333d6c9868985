/*
 * Turns enum values into their member names for WPF bindings, and turns edited names back into
 * enum values. The binding parameter supplies the enum type. With UseTranslations on, Convert
 * passes the name through StringExtensions.Translate. ConvertBack then matches the incoming text
 * against a per-enum table built from StringTable.Get of each member name. The table is static, so
 * all instances share it, and each enum type is added to it only once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Extensions;
using Normevex.Core.Model;

namespace Normevex.Client.CMS.Converters;

public class EnumerationValueConverter : IValueConverter
{
    public bool UseTranslations { get; set; }

    public EnumerationValueConverter()
    {
        UseTranslations = false;
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        object result = Binding.DoNothing;
        if (value == null)
        {
            return result;
        }
        try
        {
            Type enumType = parameter as Type;
            if (enumType == null)
            {
                return result;
            }
        
            // Enum.GetName gives null for an undefined value, which the final return turns into
            // DoNothing; a value of another enum type throws and is logged.
            result = UseTranslations ? StringExtensions.Translate(Enum.GetName(enumType, value)) : Enum.GetName(enumType, value);
        }
        catch (Exception e)
        {
            e.Log($"EnumerationValueConverter with parameter {parameter ?? "null"} failed");
        }
        return result ?? Binding.DoNothing;
    }
    
    /// <summary>
    /// Maps each enum type to a dictionary from the StringTable text of each member name to that
    /// member's int value; entries are added once and never refreshed.
    /// </summary>
    private static readonly Dictionary<Type, Dictionary<string, int>> ReverseLookupTable = new Dictionary<Type, Dictionary<string, int>>();

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        object result = Binding.DoNothing;
        try
        {
            Type enumType;
            // convert back to enum index
            if (value == null || (enumType = parameter as Type) == null)
            {
                Log.AtDebug("Enum Converter returning Null, cause value or targettype is null");
                return Binding.DoNothing;
            }
            if (!UseTranslations)
            {
                // The text must be an exact, case-sensitive member name; any other text returns
                // DoNothing.
                return Enum.IsDefined(enumType, value.ToString()) ? Enum.Parse(enumType, value.ToString()) : Binding.DoNothing;
            }
            BuildLookup(enumType);
            int converted;
            if (!ReverseLookupTable.TryGetValue(enumType, out Dictionary<String, int> lookup) || !lookup.TryGetValue(value.ToString(), out converted))
            {
                Log.AtDebug("Enum Converter returning Null");
                result = Binding.DoNothing;
            }
            else
            {
                // Parsing the int's decimal string gives the member with that numeric value.
                result = Enum.Parse(enumType, converted.ToString());
            }
        }
        catch (Exception e)
        {
            e.Log($"EnumerationValueConverter with parameter {parameter ?? "null"} failed");
        }
        return result;
    }

    private static void BuildLookup(Type type)
    {
        if (ReverseLookupTable.ContainsKey(type))
        {
            return;
        }
        Log.AtDebug("Building reverse lookups for type " + type.Name);
        var result = new Dictionary<string, int>();
        foreach (var value in Enum.GetValues(type))
        {
            var key = StringTable.Get(Enum.GetName(type, value));
            // Unboxing to int needs an int-based enum; other underlying types throw here and
            // ConvertBack logs it. Members whose texts coincide keep the later value.
            result[key] = (int) value;
        }
        ReverseLookupTable[type] = result;
    }
}
