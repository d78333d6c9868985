using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Normevex.Core.Domain;
using Normevex.Core.Model;
using System.Windows.Shapes;
using Autofac;
using System.Windows.Controls;
using Normevex.Core.Extensions;
using System.Windows.Documents;


namespace Normevex.Core.Client.Helpers
{
    /// <summary>
    /// Bar graph conversions
    /// </summary>
    public class BarGraphConvertersMultiValue : IMultiValueConverter
    {
        private double initHeight;

        /// <summary>
        /// This method is called when a Binding with multiple bindings executes
        /// </summary>
        /// <param name="values">List of binding values passed in XAML</param>
        /// <param name="targetType">The type of the target property as a Type reference (.NET) or Type 
        /// (Silverlight)</param>
        /// <param name="parameter">Parameter specifying what value should be returned</param>
        /// <param name="culture">IFormatProvider interface</param>
        /// <returns>Returns an object that corresponds to a value usable by the binding</returns>
        public object Convert(object[] values,Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Stays 0 for an unknown parameter or when a step throws, since the catch only
            // swallows the error.
            double returnValue = 0;
            try
            {
                // Need to check for valid values, 'NamedObject' is something that MS throws when there
                // is an invalid value present.
                if (!ValidValues(values))
                {
                    // return the equivalent of 0
                    if (targetType == typeof(double))
                    {
                        return 0d;
                    }
                    else if (targetType == typeof(System.Windows.Media.Color))
                    {
                        return System.Windows.Media.Colors.Transparent;
                    }
                    else 
                    {
                        return null;
                    }
                }

                // Controls the location of the set point for Dynamic Standard Bar Graphs
                if (parameter.Equals("BarGraphOverSetPoint"))
                {
                    // Over and under set points share the same layout: values are set point, scale
                    // max, scale min, adjustment, canvas height.
                    returnValue = ComputeZeroPositionGraphSetpointLocation(System.Convert.ToDouble(values[0]),
                                                                           System.Convert.ToDouble(values[1]),
                                                                           System.Convert.ToDouble(values[2]),
                                                                           System.Convert.ToDouble(values[3]),
                                                                           System.Convert.ToDouble(values[4]));
                }
                if (parameter.Equals("BarGraphUnderSetPoint"))
                {
                    returnValue = ComputeZeroPositionGraphSetpointLocation(System.Convert.ToDouble(values[0]),
                                                                           System.Convert.ToDouble(values[1]),
                                                                           System.Convert.ToDouble(values[2]),
                                                                           System.Convert.ToDouble(values[3]),
                                                                           System.Convert.ToDouble(values[4]));
                }

                if (parameter.Equals("StandardBarGraphSetpoint"))
                {
                    double setPoint = System.Convert.ToDouble(values[0]);
                    double scaleMaximum = System.Convert.ToDouble(values[1]);
                    // path item is the canvas
                    Path pathItem = (Path)values[5];
                    // Assigned but not used in this branch.
                    double adjustment = pathItem.ActualHeight;
                    double zeroPosition = pathItem.ActualHeight / 2.0;
                    // Fraction of the scale; e.g. set point 50 on max 100 with height 200 gives
                    // point 100, then clamped to 0..height.
                    double value = setPoint / scaleMaximum;
                    double height = InitialDetailsWindowHeight; 

                    // Calculate the height of the graph bar
                    double point = value * height;

                    // Don't let the bar graph go off the top of the allowed container
                    if (point >= height)
                    {
                        point = height;
                    }

                    if (point < 0)
                    {
                        point = 0;
                    }

                     // find the location of the bar
                    returnValue = ((point * -1) + zeroPosition);
                }

                // For the zero position (single sided alarm) over under bar graphs
                if (parameter.Equals("ZeroPositionBarGraphOverUnderHeight"))
                {
                    double dataValue = System.Convert.ToDouble(values[0]);
                    double scaleMaximum = System.Convert.ToDouble(values[1]);
                    double scaleMinimum = System.Convert.ToDouble(values[2]);
                    double computedValue = 0.0;

                    double maxValue;
                    
                    if (dataValue < 0)
                    {
                        // Negative readings are scaled against the magnitude of the scale minimum,
                        // positive ones against the maximum.
                        maxValue = Math.Abs(scaleMinimum);

                    }
                    else
                    {
                        maxValue = scaleMaximum;
                    }

                    computedValue = ComputeOverUnderBarGraphHeight(dataValue, maxValue, InitialDetailsWindowHeight);

                    returnValue = computedValue;
                    
                }

                // Single band Standard Bar Graphs (for front panel and details window)
                if (parameter.Equals("StandardBarGraphHeightDetails"))
                {
                    // 'height' is the
                    // result to return, we need it to get the adjustment made below..
                    // otherwise it displays incorrectly.
                    double height = 0.0;

                    // 'value' is the data value in range
                    double value = System.Convert.ToDouble(values[0]);
                    // 'measurement.Maximum' is the scale max against which to translate 'value' to
                    // graph height
                    var valueMeasurement = (Measurement)values[1];

                    double max = System.Convert.ToDouble(valueMeasurement.MeasurementDisplay.Maximum);
                    
                    // Readings at or above max are capped at full height; negative readings give a
                    // negative height, and max 0 divides by zero.
                    double scaledValue = (value >= max) ? 1 : (value / max);
                    
                    double initialDetailsHeight = System.Convert.ToDouble(values[2]);

                    height = scaledValue * initialDetailsHeight;

                    returnValue = (double)height;
                }
                else if(parameter.Equals("DynamicStandardBarGraphHeightDetails"))
                {
                    // The string "Invalid" gives a height of 0.
                    if(values[0] is string && (values[0] as string) == "Invalid")
                    {
                        return 0d;
                    }

                    double height = 0.0;
                    double value = System.Convert.ToDouble(values[0]);

                    var valueMeasurement = (Measurement)values[1];
                
                    double max = System.Convert.ToDouble(valueMeasurement.MeasurementDisplay.MaximumMeasurement.ValueNumber);
                    

                    double scaledValue = (value >= max) ? 1 : (value / max);

                    double initialDetailsHeight = System.Convert.ToDouble(values[2]);

                    height = scaledValue * initialDetailsHeight;

                    returnValue = (double)height;
                }
                else if (parameter.Equals("GapBarGraphHeightDetails"))
                {
                    double height = 0.0;

                    // 'value' is the data value in range
                    double value = Math.Abs(System.Convert.ToDouble(values[0]));
                    // 'measurement.Maximum' is the scale max against which to translate 'value' to
                    // graph height
                    var measurement = (Measurement)values[1];

                    // Gap bars scale the reading's magnitude against the magnitude of the
                    // measurement minimum.
                    double max = Math.Abs(measurement.Minimum);

                    double scaledValue = (value >= max) ? 1 : (value / max);

                    double initialDetailsHeight = System.Convert.ToDouble(values[2]);

                    height = scaledValue * initialDetailsHeight;

                    returnValue = (double)height;
                }

                if (parameter.Equals("BNCAssignmentHeightFrontPanel"))
                {
                    double height = 0.0;
                    double frontPanelModuleHeight = System.Convert.ToDouble(values[0]);
                    // A quarter of the module height less 2 pixels; e.g. 120 gives 28.
                    height = frontPanelModuleHeight * 0.25;     // This works as long as the bar is 5 pixels tall.
                    height = height - 2;

                    returnValue = (double)height;
                }

                if (parameter.Equals("StandardBarGraphHeightFrontPanel"))
                {
                    if (values.IsNotNull() && values.Count() >= 2)
                    {
                        double value = System.Convert.ToDouble(values[0]);
                        var valueMeasurement = (Measurement)values[1];

                        // Left at 0 unless a danger set point exists.
                        if (valueMeasurement.IsNotNull() && valueMeasurement.DangerSetPoint.IsNotNull())
                        {
                            // This holds the pixel height of the 'panel' 
                            // minus the two margins.
                            double finalSize = 100.0;

                            // 'height' is the
                            // result to return, we need it to get the adjustment made below..
                            // otherwise it displays incorrectly.
                            double height = 0.0;

                            // 'value' is the data value in range
                            double dangerValue = valueMeasurement.DangerSetPoint.Value;
                            double underDangerValue = valueMeasurement.DangerSetPoint.UnderValue;
                            List<double> setPoints = new List<double>();

                            if (valueMeasurement.DangerSetPoint.OverValueEnabled && valueMeasurement.DangerSetPoint.UnderValueEnabled)
                            {
                                setPoints.Add(dangerValue);
                                setPoints.Add(underDangerValue);
                            }
                            else if (valueMeasurement.DangerSetPoint.OverValueEnabled)
                            {
                                setPoints.Add(dangerValue);
                            }
                            else if (valueMeasurement.DangerSetPoint.UnderValueEnabled)
                            {
                                setPoints.Add(underDangerValue);
                            }

                            double scaledValue = 0;

                            // Compute how far along the line
                            // we are for a value between the Danger
                            // SetPoint Over and Under for 
                            // the corresponding values.
                            if (value.IsPositive())
                            {
                                // The largest positive enabled set point fills the bar to
                                // finalSize/1.5; e.g. value 30 on set point 60 gives 0.5 × 66.7 =
                                // 33.3.
                                List<double> setPointsGreaterThanZero = setPoints.Where(sp => sp.IsPositive()).ToList();

                                if (setPointsGreaterThanZero.Count() > 0)
                                {
                                    scaledValue = setPointsGreaterThanZero.Max();
                                    scaledValue = Math.Abs(value / scaledValue);
                                }
                                else
                                {
                                    double modifierValue = 0.0;

                                    // Need to check for 0 in maximum and minimum
                                    // if these are both 0, that means there is only one
                                    // SetPoint, and it is 0
                                    // any value will produce a large bar
                                    if (valueMeasurement.Maximum.Is(0f) && valueMeasurement.Minimum.Is(0f))
                                    {
                                        return 0d;
                                    }

                                    if (valueMeasurement.Maximum.Is(0f))
                                    {
                                        modifierValue = Math.Abs(valueMeasurement.Minimum);
                                    }
                                    else
                                    {
                                        modifierValue = Math.Abs(valueMeasurement.Maximum);
                                    }

                                    scaledValue = Math.Abs(value / modifierValue);
                                }
                            }
                            else if (value.IsNegative())
                            {
                                // For negative readings the most negative enabled set point is the
                                // divisor.
                                List<double> setPointsGreaterThanZero = setPoints.Where(sp => sp.IsNegative()).ToList();

                                if (setPointsGreaterThanZero.Count() > 0)
                                {
                                    scaledValue = setPointsGreaterThanZero.Min();
                                    scaledValue = Math.Abs(value / scaledValue);
                                }
                                else
                                {
                                    double modifierValue = 0.0;

                                    // Need to check for 0 in maximum and minimum
                                     if (valueMeasurement.Maximum.Is(0f) && valueMeasurement.Minimum.Is(0f))
                                    {
                                        return 0d;
                                    }

                                    if (valueMeasurement.Minimum.Is(0f))
                                    {
                                        modifierValue = Math.Abs(valueMeasurement.Maximum);
                                    }
                                    else
                                    {
                                        modifierValue = Math.Abs(valueMeasurement.Minimum);
                                    }

                                    scaledValue = Math.Abs(value / modifierValue);
                                }
                            }

                            // A reading at the set point fills two thirds of the panel, leaving
                            // room above for overshoot up to the clamp.
                            double fillFactor = finalSize / 1.5;
                            height = scaledValue * fillFactor;

                            // Clamped so readings far beyond the set point never exceed the panel;
                            // a reading of exactly 0 keeps scaledValue 0.
                            if (height >= finalSize)
                            {
                                height = finalSize;
                            }

                            returnValue = height;
                        }
                    }
                }

                // For the front panel over/under BarGraph
                if (parameter.Equals("BarGraphOverUnderCanvasBottom"))
                {
                    double returnPosition = 0.0;
                    double scaleMaximum = Math.Abs(System.Convert.ToDouble(values[0]));
                    // values[4] is the scale minimum, so the array needs five items.
                    double scaleMinimum = Math.Abs(System.Convert.ToDouble(values[4]));
                    double dataValue = System.Convert.ToDouble(values[1]);
                    double canvasHeight = System.Convert.ToDouble(values[2]);
                    double canvasHalf = canvasHeight / 2;
                    double canvasAdjustment = System.Convert.ToDouble(values[3]);
                    double maxValue;

                    if (dataValue < 0)
                    {
                        maxValue = Math.Abs(scaleMinimum);
                    }
                    else
                    {
                        maxValue = scaleMaximum;
                    }

                    if (dataValue >= 0)
                    {
                        // Non-negative bars start at the midline plus the adjustment; negative
                        // bars are lifted by their computed height.
                        returnPosition = canvasHalf + canvasAdjustment;
                    }
                    else
                    {
                        returnPosition = canvasHalf - ComputeOverUnderBarGraphHeight(dataValue, maxValue, InitialDetailsWindowHeight);
                    }

                    returnValue = returnPosition;
                }
            }
            catch (Exception)
            {
                parameter.IsNull().If(() => { parameter = "PARAMETER NULL"; });
            }

            return returnValue;
        }

        /// <summary>
        /// Same scaling as the front-panel branch but with the panel height taken from values[2].
        /// </summary>
        private double BarHeight(object[] values)
        {
            double dataValue = System.Convert.ToDouble(values[0]);

            var measurement = (Measurement)values[1];
            double finalHeight = System.Convert.ToDouble(values[2]);

            List<double> setPoints = GrabSetpoints(measurement);

            // scaledValue will be a number between 0 and 1              
            double scaledValue = 0;
            // Compute how far along the line
            // we are for a value between the Danger
            // SetPoint Over and Under for the corresponding values.
            if (dataValue > 0)
            {
                List<double> setPointsGreaterThanZero = setPoints.Where(sp => sp > 0).ToList();

                if (setPointsGreaterThanZero.Count > 0)
                {
                    scaledValue = setPointsGreaterThanZero.Max();
                    scaledValue = dataValue / scaledValue;
                }
                else
                {
                    if (measurement.Maximum == 0 && measurement.Minimum == 0)
                    {
                        return 0;
                    }        
                    // If only Maximum is 0 the Minimum is used, and the reverse for negatives
                    // below.
                    var divisor = measurement.Maximum == 0 ? measurement.Minimum : measurement.Maximum;

                    scaledValue = Math.Abs(dataValue / divisor); 
                }
            }
            else if(dataValue < 0)
            {
                List<double> setPointsGreaterThanZero = setPoints.Where(sp => sp < 0).ToList();

                if (setPointsGreaterThanZero.Count > 0)
                {
                    scaledValue = setPointsGreaterThanZero.Min();
                    scaledValue = Math.Abs(dataValue / scaledValue);
                }
                else
                {
                    if (measurement.Maximum.Is(0f) && measurement.Minimum.Is(0f))
                    {
                        return 0;
                    }
                    var divisor = measurement.Minimum == 0 ? measurement.Maximum : measurement.Minimum;

                    scaledValue = Math.Abs(dataValue / divisor);    
                }
            }

            // Set point reached fills two thirds of finalHeight; larger values clamp to
            // finalHeight.
            double fillFactor = finalHeight / 1.5;
            double result = scaledValue * fillFactor;

            if (result > finalHeight)
            {
                result = finalHeight;
            }

            return result;
        }

        /// <summary>
        /// Returns the enabled danger set points: none, one, or over then under.
        /// </summary>
        private List<double> GrabSetpoints(Measurement measurement)
        {
            var listSetpoints = new List<double>();

            // 'dangerValue' is the value of the danger set point over
            double dangerValue = measurement.DangerSetPoint.Value;
            // 'underDangerValue' is the value of the danger set point under
            double underDangerValue = measurement.DangerSetPoint.UnderValue;

            if (measurement.DangerSetPoint.OverValueEnabled && measurement.DangerSetPoint.UnderValueEnabled)
            {
                listSetpoints.Add(dangerValue);
                listSetpoints.Add(underDangerValue);
            }
            else if (measurement.DangerSetPoint.OverValueEnabled)
            {
                listSetpoints.Add(dangerValue);
            }
            else if (measurement.DangerSetPoint.UnderValueEnabled)
            {
                listSetpoints.Add(underDangerValue);
            }

            return listSetpoints;
        }

        /// <summary>
        /// Get the InitialDetailsWindowHeight
        /// </summary>
        public double InitialDetailsWindowHeight
        {
            get
            {
                // A zero field means no height was cached, so the application resource is read on
                // every call; nothing here ever sets the field.
                if (this.initHeight == 0)
                {
                    return (double) UI.MainControl.FindResource("initialDetailsWindowHeight");
                }
                return this.initHeight;
            }
        }

        /// <summary>
        /// Computes the location to place a Set Point marker on a bar graph 
        /// that has an Alam located at zero (mid level)
        /// </summary>
        /// <param name="setPointValue">The alarm value that needs to be on the bar graph</param>
        /// <param name="scaleMaximum">The maximum value possible</param>
        /// <param name="scaleMinimum">The minimum value possible</param>
        /// <param name="adjustment">An adjustmet to compensate for the details window height</param>
        /// <param name="canvasHeight">The height of the canvase</param>
        /// <returns></returns>
        private double ComputeZeroPositionGraphSetpointLocation(double setPointValue, double scaleMaximum,
                                                                double scaleMinimum, double adjustment,
                                                                double canvasHeight)
        {
            // A zero set point takes the negative path, which places it at the midline.
            double returnValue = 0;

            if (setPointValue.IsPositive())
            {
                returnValue = ComputeZeroPositionSetPointLocationPositiveSetpoint(setPointValue,
                                                                                       scaleMaximum,
                                                                                       adjustment, canvasHeight);
            }
            else if (setPointValue.IsNegative())
            {
                returnValue = ComputeZeroPositionSetPointLocationNegativeSetpoint(setPointValue,
                                                                                       scaleMinimum,
                                                                                       adjustment, canvasHeight);
            }
            else
                returnValue = ComputeZeroPositionSetPointLocationNegativeSetpoint(setPointValue,
                                                                                       scaleMinimum,
                                                                                       adjustment, canvasHeight); 

            return returnValue;
        }

        private double ComputeZeroPositionSetPointLocationPositiveSetpoint(double setPointValue, double scaleMaximum,
                                                                           double adjustment, double canvasHeight)
        {
            // top of canvas is half height
            double returnPosition = (canvasHeight / 2);
            // where is the zero level, passes as a height in pixels
            // computed to be bottom of data bar
            double graphZero = returnPosition / (Math.Abs(scaleMaximum));
            // compute position of setpoint on the graph
            double setPoint = Math.Abs(setPointValue) *graphZero;
            // add overall zero positon
            setPoint = setPoint + returnPosition;
            // reverse direction
            setPoint = setPoint * -1;
            // accont for canvas being smaller than destination Grid
            setPoint = setPoint + adjustment;
            return setPoint;
        }

        private double ComputeZeroPositionSetPointLocationNegativeSetpoint(double setPointValue, double scaleMinimum,
                                                                          double adjustment, double canvasHeight)
        {
            // top of canvas is half height, position is at top of graph
            double returnPosition = (canvasHeight / 2);
            // where is the zero level, passes as a height in pixels
            // computed to be bottom of data bar
            double graphZero = returnPosition / (Math.Abs(scaleMinimum));
            // compute position of setpoint on the graph
            double setPoint = Math.Abs(setPointValue) * graphZero;
           // account for canvas being smaller than destination Grid
            setPoint = setPoint + adjustment;
            // where does the set point go - from center to top of the data bar
            return (returnPosition - setPoint) * -1;
        }

        /// <summary>
        /// Computes the height of a bar graph that is in a 'Zero Position' over/under alarm mode
        /// </summary>
        /// <param name="dataValue">The data value of the measurement</param>
        /// <param name="scaleMaximum">The maximum value the measurement can be</param>
        /// <param name="detailsWindowHeight">The height of the window onto which to pin
        /// the height to</param>
        /// <returns>The computed height of the bar graph</returns>
        private double ComputeOverUnderBarGraphHeight(double dataValue, double scaleMaximum, double detailsWindowHeight)
        {
            double returnValue = 0;
            double bottom = 0;

            dataValue = Math.Abs(dataValue);

            // scaledValue will be a number between 0 and 1
            double scaledValue = dataValue / scaleMaximum;
            // find the height of the destination container
            double height = detailsWindowHeight;
            // zero will be at the bottom of the container
            // this may not be true if this is called slightly prematurely...
            bottom = height / 2;
            double point = scaledValue * bottom;
            // find where the bar will be placed
            returnValue = bottom + point;

            // Don't let the bar graph go off the top of the allowed container
            if (returnValue >= height)
            {
                returnValue = height;
            }

            if (returnValue < 0)
            {
                returnValue = 0;
            }

            // Returns only the bar length above the midline, between 0 and half the height; e.g.
            // height 200, value 25 of 50 gives 50.
            return returnValue - bottom;
        }

        /// <summary>
        /// Checks the values array for valid actual values (this happens sometimes when WPF calculates a bar graph
        /// before we have actual values.
        /// </summary>
        /// <param name="values">The incoming values array to check</param>
        /// <returns>True, okay to use, false, not valid to use (we likely need to change the return value)</returns>
        private bool ValidValues(object[] values)
        {
            bool valuesValid = true;

            foreach (var value in values)
            {
                // WPF passes internal NamedObject placeholders (e.g. the unset value) before real
                // bindings resolve; the type name is compared because the type is internal.
                if (value != null && value.GetType().FullName.Equals(@"MS.Internal.NamedObject"))
                {
                    valuesValid = false;
                    break;
                }
            }

            return valuesValid;
        }

        /// <summary>
        /// This method is called when binding executes in a TwoWay or OneWayToSource binding.
        /// </summary>
        /// <param name="value">The DataValue from the target dependency property when 'ConvertBack' i called</param>
        /// <param name="targetTypes">The types of the DataValue in the target dependency property</param>
        /// <param name="parameter">A parameter passed to the converter</param>
        /// <param name="culture">IFormatProvider interface</param>
        /// <returns>The converted value</returns>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter,
                System.Globalization.CultureInfo culture)
        {
                return null;
        }
    }
}
