/*
 * Lets a binding map its source value to one of two arbitrary objects instead of a plain bool. The
 * binding installs its own converter instance. Kind swaps that converter's test predicate, and
 * True and False set the two outcome objects. At convert time the predicate runs on the bound
 * value and ConverterParameter and picks True or False; ConvertBack maps a bool back onto the same
 * two objects. Kind, True and False write into that one converter instance, so each change applies
 * from the next conversion onward.
 */
namespace Normevex.Core.Client.Helpers
{
    using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

using Normevex.Core.Extensions;

    public class BoolBinding : Binding
    {
        /// <summary>
        /// Each binding owns exactly one converter, and both constructors assign it to Converter;
        /// the Kind, True and False setters reach the conversion only through this field.
        /// </summary>
        private readonly InnerBoolObjectConverter converter = new InnerBoolObjectConverter();
        /// <summary>
        /// Until Kind is set, this holds the enum's default value while the converter still uses
        /// its built-in bool predicate.
        /// </summary>
        private VisConverter kind;

        public BoolBinding()
            : base()
        {
            this.Converter = this.converter;
        }

        public BoolBinding(string path, object trueValue, object falseValue)
            : base(path)
        {
            this.Converter = this.converter;
            this.True = trueValue;
            this.False = falseValue;
        }

        public VisConverter Kind
        {
            get
            {
                return this.kind;
            }

            set
            {
                // Each supported case replaces the predicate that Convert calls with the value and
                // ConverterParameter. Any other value only logs, leaving both kind and the
                // previous predicate in place.
                switch (value)
                {
                    case VisConverter.AnyString:
                        // True for any non-null value whose ToString is non-empty; for example 0
                        // gives "0" and so counts as true.
                        this.converter.Predicate = (o, parameter) => o != null && o.ToString().Length > 0;
                        this.kind = value;
                        break;
                    case VisConverter.StringCompare:
                        // Plain case-sensitive text equality, so a parameter "Open" matches the
                        // string "Open" or an enum member named Open, but not "open".
                        this.converter.Predicate = (o, parameter) => o != null && parameter != null && o.ToString() == parameter.ToString();
                        this.kind = value;
                        break;
                    case VisConverter.Compare:
                        this.converter.Predicate = (o, parameter) => 
                        {
                            var firstValue = o;

                            // Enums are unboxed to int so both sides can go through
                            // Convert.ToUInt32; for example an enum member with value 2 and a
                            // parameter "2" both become 2u and match.
                            if (o.IsNotNull() && o.GetType().IsEnum)
                            {
                                firstValue = (int)o;
                            }

                            var valueToCompare = parameter;

                            if (valueToCompare.IsNotNull() && valueToCompare.GetType().IsEnum)
                            {
                                valueToCompare = (int)parameter;
                            }

                            return firstValue != null && valueToCompare != null && Convert.ToUInt32(firstValue).Equals(Convert.ToUInt32(valueToCompare));
                        };
                        this.kind = value;
                        break;
                    case VisConverter.NotNull:
                        this.converter.Predicate = (o, parameter) => o != null;
                        this.kind = value;
                        break;
                    case VisConverter.GreaterThan:
                        this.converter.Predicate = (o, parameter) =>
                        {
                            // Only a boxed double passes, so an int bound value yields false
                            // whatever the parameter; 5.0 against "3" is true.
                            if (o is double)
                            {
                                var number = (double)o;
                                return number > Convert.ToDouble(parameter);
                            }
                            return false;
                        };
                        this.kind = value;
                        break;
                    case VisConverter.LessOrEqual:
                        this.converter.Predicate = (o, parameter) =>
                        {
                            // Same double-only rule as GreaterThan, with an inclusive comparison:
                            // 3.0 against "3" is true.
                            if (o is double)
                            {
                                var number = (double)o;
                                return number <= Convert.ToDouble(parameter);
                            }
                            return false;
                        };
                        this.kind = value;
                        break;
                    default:
                        Core.Log.AtDebug("Attempting to set unsupported {0} kind {1}".FormatWith(typeof(VisConverter).Name, value));
                        break;
                }
            }
        }

        public object True
        {
            get
            {
                return this.converter.True;
            }

            set
            {
                this.converter.True = value;
            }
        }

        public object False
        {
            get
            {
                return this.converter.False;
            }

            set
            {
                this.converter.False = value;
            }
        }
    }
    /// <summary>
    /// Holds the mutable state behind BoolBinding; Convert reads Predicate, True and False on every
    /// call.
    /// </summary>
    internal class InnerBoolObjectConverter : IValueConverter
    {
        public InnerBoolObjectConverter()
        {
            this.True = Brushes.Black;
            this.False = Brushes.White;
            // Default test: only a boxed true passes, so null, false or non-bool values select
            // False, which defaults to a white brush.
            this.Predicate = (o, parameter) => ((o is bool) && (bool)o);
        }

        public object True { get; set; }

        public object False { get; set; }

        public Func<object, object, bool> Predicate { get; set; }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            object result = null;
            try
            {
                // If the predicate throws, for example Compare given a negative number that
                // ToUInt32 rejects, the error is logged and null is returned instead of either
                // outcome.
                result = this.Predicate(value, parameter) ? this.True : this.False;
            }
            catch (Exception ex)
            {
                ex.Log("Failed to convert to visibility");
            }
            return result;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The reverse mapping looks only at the incoming bool: false gives False and true
            // gives True. Non-bool values return Binding.DoNothing, so the source is left
            // untouched.
            return value is bool ? ((bool)value == false ? this.False : this.True) : Binding.DoNothing;
        }
    }

}
