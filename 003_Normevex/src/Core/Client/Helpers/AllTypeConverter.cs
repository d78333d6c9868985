/*
 * Turns a bound Type into the result of All() on the configured store, passing it a new instance
 * of that type. A null value gives Guid.Empty. A value that is not a Type, or not a subclass of
 * Model.Record, throws inside the try and is logged together with the parameter. Every failure
 * returns Binding.DoNothing. ConvertBack leaves its target unchanged.
 */
using System;
using System.Windows;
using System.Windows.Data;
using Normevex.Core.Extensions;

namespace Normevex.Core.Client.Helpers
{
    public class AllTypeConverter : IValueConverter
    {
        public Interfaces.Stores Store { get; set; }

        public AllTypeConverter()
        {
            // Templates is used unless Store is set on the converter.
            Store = Interfaces.Stores.Templates;         
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var query = Binding.DoNothing;

            try
            {
                if (value.IsNull())
                {
                    return Guid.Empty;
                }

                PreconditionExtensions.Throws<ArgumentException>(!(value is Type), "Only types can be converted");
                var type = value as Type;
                // IsSubclassOf is false for Model.Record itself, so only derived types pass this
                // check.
                PreconditionExtensions.Throws<ArgumentException>(type.IsSubclassOf(typeof(Model.Record)).Not(), "Only record types can be converted");

                // Activator.CreateInstance needs a parameterless constructor; if it throws, the
                // error is caught and logged like the checks above.
                query = All.AllStores[Store].All(Activator.CreateInstance(type) as Model.Record);           
            }
            catch (Exception ex)
            {
                // A null parameter is replaced so that the log text below can call ToString on it.
                parameter.IsNull().If(() => { parameter = "NULL PARAMETER"; });
                Log.AtError("AllTypeConverter: ".AppendAfter(" Parameter: ").AppendAfter(parameter.ToString()).AppendAfter(Environment.NewLine).AppendAfter(ex.Message));
            }

            return query;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
