/*
 * Maps an EventSeverity to a color resource found on the main control, for one-way bindings; with
 * UseBrush set, the resource is wrapped in a new SolidColorBrush.
 */
using Normevex.Core.Domain;
using Normevex.Core.Extensions;
using System;
using System.Windows.Data;
using System.Windows.Media;

namespace Normevex.Core.Client.Helpers
{
    public class EventColorConverter : IValueConverter
    {
        public bool UseBrush { get; set; }
        public EventColorConverter()
        {
            UseBrush = false;
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            System.Object result = Binding.DoNothing;
            try
            {

                // A value that isn't an EventSeverity fails this cast, is logged and yields
                // DoNothing. Severities other than the four listed get clearColorBrush.
                switch ((EventSeverity)value)
                {

                    case EventSeverity.Danger:
                        result = UI.MainControl.FindResource("dangerColorBrush");
                        break;
                    case EventSeverity.Alert:
                        result = UI.MainControl.FindResource("alertColorBrush");

                        break;
                    case EventSeverity.Information:
                        result = UI.MainControl.FindResource("selectedBarBrush");
                        break;
                    case EventSeverity.NotOk:
                        result = UI.MainControl.FindResource("instrumentationFaultColorBrush");
                        break;
                    default:
                        result = UI.MainControl.FindResource("clearColorBrush");
                        break;
                };
                // With UseBrush the resource must be a boxed Color; if this cast throws, result
                // already holds the raw resource, and that is what gets returned.
                if (UseBrush)
                {
                    result = new SolidColorBrush((Color)result);
                }
            }
            catch (Exception e)
            {
                parameter.IsNull().If( () => parameter = "NULL PARAMETER");
                Log.AtError("EventConverters: ".AppendAfter(" Parameter: ")
                    .AppendAfter(parameter.ToString()).AppendAfter(Environment.NewLine)
                    .AppendAfter(e.Message));

            }
            return result;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return System.Windows.Data.Binding.DoNothing;
        }
    }
}
