/*
 * Picks a brush resource from UI.MainControl by the key passed as parameter. When the bound
 * element sits in a window whose owner's type name contains PortableWindow, a key with the
 * "Portable" prefix is tried first. A missing prefixed key falls back to the plain key, and every
 * other failure returns a black brush.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Normevex.Core.Extensions;

namespace Normevex.Core.Client.Helpers{
    public class WindowOwnerColorConverter : IValueConverter{
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture){
            // With no key or no resource host there is nothing to look up, so black is returned at
            // once.
            if ((parameter.IsNull() || UI.MainControl.IsNull())) {
                Log.AtError("WindowOwnerColorConverter:Supplied parameter(s) null - need defined brush parameter. Fall back to Black color");
                return new SolidColorBrush(Colors.Black);
            }
            var brushParameter = parameter.ToString();

            try {
                if (value == null){
                    // A null value cannot be traced to a window, so the plain key is used.
                    Log.AtWarning("Passed value is null; fall back to " + brushParameter + " color");
                    return UI.MainControl.FindResource(brushParameter);
                }

                if (value is DependencyObject)
                {
                    var dependencyObject = (DependencyObject)value;
                    var windowObject = dependencyObject.TryFindParent<Window>();
                    // Example: parameter "HeaderBrush" in a window owned by a PortableWindow looks
                    // up "PortableHeaderBrush" first.
                    if (windowObject.IsNotNull() && windowObject.Owner.IsNotNull() && windowObject.Owner.GetType().IsNotNull() && windowObject.Owner.GetType().Name.Contains("PortableWindow"))
                    {
                        try
                        {
                            brushParameter = "Portable" + parameter;
                            return UI.MainControl.FindResource(brushParameter);
                        }
                        catch (ResourceReferenceKeyNotFoundException resourceReferenceKeyNotFoundException)
                        {
                            resourceReferenceKeyNotFoundException.Log($"Could not find brush resource {brushParameter}; fall back to {parameter}");
                            brushParameter = parameter.ToString();
                            // If the plain key is also missing, the exception leaves this catch
                            // and the outer handler returns black.
                            return UI.MainControl.FindResource(brushParameter); 
                        }
                    }
                }
                
                // Values that are not dependency objects, and windows without a portable owner,
                // use the plain key.
                return UI.MainControl.FindResource(brushParameter);
            }
            catch (ResourceReferenceKeyNotFoundException key){
                key.Log("Could not find brush resource " + brushParameter + "; fall back to Black color");
                return new SolidColorBrush(Colors.Black);
            }
            catch (Exception e){
                e.Log($"StringBrushConverter failed to convert {value} to brush; fall back to Black color");
                return new SolidColorBrush(Colors.Black);
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture){
            return DependencyProperty.UnsetValue;
        }
    }
}
