using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Normevex.Core.Extensions;
using Normevex.Core.Model;

namespace Normevex.Core.Domain.Service
{
    /// <summary>
    /// Shows a DeviceType by the translation of its TranslatationKey, or by its name where it has
    /// none, and reads either form back.
    /// </summary>
    public class DeviceTypeConverter : EnumConverter
    {
        public DeviceTypeConverter()
            : base(typeof(DeviceType))
        {
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value is DeviceType deviceType)
            {
                return DisplayText(deviceType);
            }

            return base.ConvertTo(context, culture, value, destinationType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is string text)
            {
                var match = Enum.GetValues(typeof(DeviceType)).Cast<DeviceType>().Where(d => DisplayText(d) == text).ToList();
                if (match.Any())
                {
                    return match.First();
                }
            }

            return base.ConvertFrom(context, culture, value);
        }

        private static string DisplayText(DeviceType deviceType)
        {
            var name = deviceType.ToString();
            var key = typeof(DeviceType).GetField(name)?.GetCustomAttribute<TranslatationKeyAttribute>();
            return key == null ? name : key.Key.Translate();
        }
    }
}
