/*
 * Maps an EventSeverity to a color resource looked up on the shared MainControl, and can wrap it
 * in a new SolidColorBrush; ConvertBack does nothing.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using static Normevex.Core.Client.UI;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;

namespace Normevex.Client.CMS.Converters;

public class EventColorConverter : IValueConverter
{
    public bool UseBrush { get; set; }

    public EventColorConverter()
    {
        UseBrush = false;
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
            // A value that is not a boxed EventSeverity throws here, is logged, and leaves
            // DoNothing as the result.
            switch ((EventSeverity)value)
            {
                case EventSeverity.Danger:
                    result = MainControl.FindResource("dangerColorBrush");
                    break;
                case EventSeverity.Alert:
                    result = MainControl.FindResource("alertColorBrush");
                        
                    break;
                case EventSeverity.Warning:
                    result = MainControl.FindResource("selectedBarBrush");
                        
                    break;
                case EventSeverity.NotOk:
                    result = MainControl.FindResource("instrumentationFaultColorBrush");
                        
                    break;
                // Every severity not listed above falls back to the clear color.
                default:
                    result = MainControl.FindResource("clearColorBrush");
                        
                    break;
            }

            // With UseBrush set, the resources must be Color values; if one is not, the cast
            // throws and the raw resource found above is returned after logging.
            if (UseBrush)
            {
                result = new SolidColorBrush((Color)result);
            }
        }
        catch (Exception e)
        {
            e.Log("EventColorConverter failed to converter");
        }
            
        return result;
    }
        
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}
