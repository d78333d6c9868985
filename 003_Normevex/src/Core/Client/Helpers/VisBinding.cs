/*
 * A Binding subclass that carries its own converter for turning bound values into Visibility, so
 * XAML can use it in place of a Binding plus a separate converter. A VisConverter choice selects
 * one of four shared converters, for strings, collection counts, enum masks or booleans. The
 * path-only constructors instead use a per-binding boolean converter, whose True, False and Not
 * settings are exposed as properties. Each converter returns UnsetValue or DoNothing on
 * ConvertBack.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Normevex.Core.Extensions;

namespace Normevex.Core.Client.Helpers
{
    // ReSharper disable UnusedAutoPropertyAccessor.Global
    public class VisBinding : Binding
    {
        /// <summary>
        /// Because it is per instance, True, False and Not set on one binding affect no other
        /// binding.
        /// </summary>
        private readonly InnerBoolVisibilityConverter boolConverter = new InnerBoolVisibilityConverter();
        /// <summary>
        /// Shared by every binding built with a VisConverter choice. True, False and Not on such a
        /// binding still write to the unused per-instance converter, so they do not change its
        /// output.
        /// </summary>
        private static readonly InnerBoolVisibilityConverter Bool = new InnerBoolVisibilityConverter();
        private static readonly InnerAnyItemsConverter AnyItems = new InnerAnyItemsConverter();
        private static readonly StringVisibilityConverter StringVis = new StringVisibilityConverter();
        private static readonly EnumerationMaskVisibilityConverter EnumMask = new EnumerationMaskVisibilityConverter();

        public VisBinding(string path, VisConverter converter)
            : base(path)
        {
            switch (converter)
            {
                case VisConverter.AnyString:
                    Converter = StringVis;
                    break;
                case VisConverter.AnyItems:
                    Converter = AnyItems;
                    break;
                case VisConverter.EnumMask:
                    Converter = EnumMask;
                    break;
                // Any VisConverter value other than the three named ones falls back to the shared
                // boolean converter, with the default Visible/Hidden mapping.
                default:
                    Converter = Bool;
                    break;
            }
        }

        /// <summary>
        /// Chains to the path-only constructor first, so the per-instance converter is in place
        /// before True and False are written to it.
        /// </summary>
        public VisBinding(string path, Visibility @true, Visibility @false) : this(path)
        {
            True = @true;
            False = @false;
        }

        public VisBinding(string path = "") : base(path)
        {
            Converter = boolConverter;
        }

        [UsedImplicitly]
        public VisBinding() : this(string.Empty)
        { }

        public Visibility True
        {
            get { return boolConverter.True; }
            set { boolConverter.True = value; }
        }

        public Visibility False
        {
            get { return boolConverter.False; }
            set { boolConverter.False = value; }
        }

        public bool Not
        {
            get { return boolConverter.Not; }
            set { boolConverter.Not = value; }
        }
    }
    // ReSharper restore UnusedAutoPropertyAccessor.Global

    class EnumerationMaskVisibilityConverter : VisBindingConverterBase
    {
        public EnumerationMaskVisibilityConverter()
        {
            // Overrides the base default of Hidden, so an unmatched mask collapses the element.
            False = Visibility.Collapsed;
        }

        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var result = Visibility.Collapsed;
            try
            {
                if (value is uint uintVal && parameter is Enum)
                {
                    // Every bit of the flag must be set: value 6 (binary 110) shows for flag 4 but
                    // not for flag 1. The (int) unbox throws for enums whose underlying type is
                    // not int, and the catch turns that into Collapsed.
                    result = (uintVal & (uint)(int)parameter) == (uint)(int)parameter
                        ? (Not ? False : True)
                        : (Not ? True : False);
                }
                else
                {
                    result = Visibility.Collapsed;
                }
            }
            catch (Exception e)
            {
                e.Log("Failed to convert to visibility");
            }
            return result;
        }

        public override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return DependencyProperty.UnsetValue;
        }
    }

    class InnerBoolVisibilityConverter : VisBindingConverterBase
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var result = Visibility.Visible;
            try
            {
                // Non-bool values, including null, leave the element Visible; false maps to Hidden
                // by default, which keeps its layout space.
                if (value is bool b)
                {
                    if (Not)
                    {
                        result = b ? False : True;
                    }
                    else
                    {
                        result = b ? True : False;
                    }
                }
            }
            catch (Exception e)
            {
                e.Log("Failed to convert to visibility");
            }
            return result;
        }

        public override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return DependencyProperty.UnsetValue;
        }
    }

    class InnerAnyItemsConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only ICollection is counted; null, or a sequence that is merely IEnumerable,
            // collapses the element.
            if (value is ICollection collection && collection.Count > 0)
            {
                return Visibility.Visible;
            }
            else
            {
                return Visibility.Collapsed;
            }
        }

        public object ConvertBack(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            return DependencyProperty.UnsetValue;
        }
    }

    abstract class VisBindingConverterBase : IValueConverter
    {
        public abstract object Convert(object value, Type targetType, object parameter, CultureInfo culture);

        public abstract object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);

        public Visibility True { get; set; }

        public Visibility False { get; set; }

        public bool Not { get; set; }

        /// <summary>
        /// By default true maps to Visible and false to Hidden, with no inversion.
        /// </summary>
        protected VisBindingConverterBase()
        {
            True = Visibility.Visible;
            False = Visibility.Hidden;
            Not = false;
        }
    }
}
