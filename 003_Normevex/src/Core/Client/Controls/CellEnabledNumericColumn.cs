/*
 * A DataGrid text column for numbers whose display text, editor, enabled state and disabled
 * colouring all come from row-relative binding paths held in string dependency properties. A
 * change to any of the nine listed properties calls SetupStyles once Path is non-empty.
 * SetupStyles builds a new TextBlock display style, a new TextBox editing style and a clipboard
 * binding from the current values. The display text comes from a three-input multi-binding (value,
 * enable flag, unit) when Enable or UnitPath is given, and from a plain formatted binding
 * otherwise. Because every rebuild reads all current values, the order in which properties are set
 * does not matter, provided Path ends up non-empty.
 */
namespace Normevex.Core.Client.Controls
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using Setpoint.Core.Client.Helpers;
    
    using static Extensions.PreconditionExtensions;
    using static Extensions.StringExtensions;

    public class CellEnabledNumericColumn : DataGridTextColumn
    {
        /// <summary>
        /// Row-relative path of the number that is shown, edited and copied; while it is null or
        /// empty, OnPropertyChanged builds no styles at all.
        /// </summary>
        public static readonly DependencyProperty PathProperty =
            DependencyProperty.Register(
                "Path",
                typeof(string),
                typeof(CellEnabledNumericColumn),
                new UIPropertyMetadata(null));

        /// <summary>
        /// A non-empty unit path switches the display to the multi-binding, where the unit is the
        /// third input; it is empty by default.
        /// </summary>
        public static readonly DependencyProperty UnitPathProperty =
            DependencyProperty.Register(
                "UnitPath",
                typeof(string),
                typeof(CellEnabledNumericColumn),
                new UIPropertyMetadata(string.Empty));

        /// <summary>
        /// Path of the row's enable flag, used for IsEnabled on both styles and as the second
        /// multi-binding input; null by default, in which case MultiBindingBlock feeds the constant
        /// EnableFallback instead.
        /// </summary>
        public static readonly DependencyProperty EnableProperty =
            DependencyProperty.Register(
                "Enable",
                typeof(string),
                typeof(CellEnabledNumericColumn),
                new FrameworkPropertyMetadata(null));

        /// <summary>
        /// The DependencyProperty is registered under the name TextEnabledPath, which matches the
        /// CLR property rather than this field's name; it drives foreground, background and opacity
        /// of both styles.
        /// </summary>
        public static readonly DependencyProperty TextEnablePathProperty =
            DependencyProperty.Register(
                "TextEnabledPath",
                typeof(string),
                typeof(CellEnabledNumericColumn),
                new FrameworkPropertyMetadata(null));

        /// <summary>
        /// Used as FallbackValue of every IsEnabled binding and as the constant enable input when
        /// Enable is null; the default true leaves cells editable when nothing resolves.
        /// </summary>
        public static readonly DependencyProperty EnableFallbackProperty =
            DependencyProperty.Register(
                "EnableFallback",
                typeof(bool),
                typeof(CellEnabledNumericColumn),
                new UIPropertyMetadata(true));

        public static readonly DependencyProperty EnablePasteProperty =
            DependencyProperty.Register(
                "EnablePaste",
                typeof(bool),
                typeof(CellEnabledNumericColumn),
                new UIPropertyMetadata(true));

        /// <summary>
        /// Used as StringFormat for the plain display binding and as the converter parameter of the
        /// display multi-binding.
        /// </summary>
        public static readonly DependencyProperty FormatProperty =
            DependencyProperty.Register(
                "Format",
                typeof(string),
                typeof(CellEnabledNumericColumn),
                new UIPropertyMetadata(null));

        /// <summary>
        /// Passed as the converter parameter to NumberConverter in the editor binding; the default
        /// is -1.
        /// </summary>
        public static readonly DependencyProperty DecimalsProperty =
            DependencyProperty.Register(
                "Decimals",
                typeof(int),
                typeof(CellEnabledNumericColumn),
                new UIPropertyMetadata(-1));

        /// <summary>
        /// The default 0 adds no MaxLength setter, so the TextBox keeps its own limit.
        /// </summary>
        public static readonly DependencyProperty MaxLengthProperty =
            DependencyProperty.Register(
                "MaxLength",
                typeof(int),
                typeof(CellEnabledNumericColumn),
                new UIPropertyMetadata(0));

        /// <summary>
        /// The converters are static and shared by every column instance, so the same objects serve
        /// all grids.
        /// </summary>
        private static readonly IMultiValueConverter BoxConverter =
            new NumericBoolConverterMultiValue(true);

        private static readonly IMultiValueConverter BlockConverter =
            new NumericBoolConverterMultiValue(false);

        /// <summary>
        /// Used by the editor binding, with Decimals as its parameter, and by the clipboard
        /// binding, with no parameter.
        /// </summary>
        private static readonly IValueConverter NumberConverter =
            new NumberConverter();

        private static readonly IValueConverter DisabledBindingConverterForeground =
            new DisabledBindingConverterForeground();

        private static readonly IValueConverter DisabledBindingConverterBackground =
            new DisabledBindingConverterBackground();

        private static readonly IValueConverter DisabledBindingConverterOpacity =
            new DisabledBindingConverterOpacity();

        /// <summary>
        /// The base call runs first, so DataGridTextColumn's own change handling happens before the
        /// styles are rebuilt.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            // For example, if Format is set before Path, that change returns here; the later
            // change to Path then rebuilds the styles and picks up the current Format.
            if (string.IsNullOrEmpty(Path))
            {
                return;
            }

            if (Equals(e.Property, PathProperty) ||
                Equals(e.Property, EnableProperty) ||
                Equals(e.Property, FormatProperty) ||
                Equals(e.Property, DecimalsProperty) ||
                Equals(e.Property, UnitPathProperty) ||
                Equals(e.Property, EnableFallbackProperty) ||
                Equals(e.Property, EnablePasteProperty) ||
                Equals(e.Property, MaxLengthProperty) ||
                Equals(e.Property, TextEnablePathProperty))
            {
                SetupStyles();
            }
        }

        public string TextEnabledPath
        {
            get => (string)GetValue(TextEnablePathProperty);
            set => SetValue(TextEnablePathProperty, value);
        }

        public string Path
        {
            get => (string)GetValue(PathProperty);
            set => SetValue(PathProperty, value);
        }

        public string UnitPath
        {
            get => (string)GetValue(UnitPathProperty);
            set => SetValue(UnitPathProperty, value);
        }

        public int Decimals
        {
            get => (int)GetValue(DecimalsProperty);
            set => SetValue(DecimalsProperty, value);
        }

        public bool EnableFallback
        {
            get => (bool)GetValue(EnableFallbackProperty);
            set => SetValue(EnableFallbackProperty, value);
        }

        public bool EnablePaste
        {
            get => (bool)GetValue(EnablePasteProperty);
            set => SetValue(EnablePasteProperty, value);
        }

        public string Enable
        {
            get => (string)GetValue(EnableProperty);
            set => SetValue(EnableProperty, value);
        }

        public string Format
        {
            get => (string)GetValue(FormatProperty);
            set => SetValue(FormatProperty, value);
        }

        public int MaxLength
        {
            get => (int)GetValue(MaxLengthProperty);
            set => SetValue(MaxLengthProperty, value);
        }

        /// <summary>
        /// Builds both styles as new objects and assigns them to the column only at the end,
        /// replacing whatever styles the previous rebuild produced.
        /// </summary>
        private void SetupStyles()
        {
            var @this = this;

            // The display style is based on the application resource
            // CellEnabledNumericColumnStyle; FindResource throws if no such resource exists.
            var style = new Style(typeof(TextBlock), (Style)Application.Current.FindResource("CellEnabledNumericColumnStyle"));

            if (@this.Enable.IsNotNull() || @this.UnitPath.IsNotNullOrEmpty())
            {
                var multiBinding = new MultiBinding { Converter = BoxConverter, ConverterParameter = Decimals, Bindings = { new Binding(@this.Path) } }.Bindings;
                multiBinding.Add(new Binding(@this.Enable) { FallbackValue = false, Mode = BindingMode.OneWay });

                // MultiBindingBlock supplies the value, the enable state and the unit in a fixed
                // order, converted by BlockConverter.
                style.Setters.Add(new Setter(TextBlock.TextProperty, MultiBindingBlock(@this)));
            }
            else
            {
                // Without Enable or UnitPath the value is shown directly; for example, Format
                // "{0:F2}" shows 3.14159 as 3.14, and a null Format applies no formatting.
                style.Setters.Add(new Setter(TextBlock.TextProperty, new Binding(@this.Path) { StringFormat = @this.Format }));
            }

            var textboxStyle = new Style(typeof(TextBox));
            // TextBox.Text binds two-way by default. Input is checked by NumericValidationRule
            // and, through ValidatesOnDataErrors, by the row item's IDataErrorInfo errors.
            textboxStyle.Setters.Add(new Setter(TextBox.TextProperty, new Binding(@this.Path) { Converter = NumberConverter, ConverterParameter = Decimals, ValidatesOnDataErrors = true, ValidationRules = { new NumericValidationRule() } }));
            if (MaxLength != 0)
            {
                textboxStyle.Setters.Add(
                    new Setter(TextBox.MaxLengthProperty, MaxLength));
            }

            // Each visual property gets its own one-way Binding on both the display and the
            // editing style, so a disabled row looks the same whether it is shown or being edited.
            if (@this.TextEnabledPath.IsNotNullOrEmpty())
            {
                textboxStyle.Setters.Add(new Setter(ForegroundProperty, new Binding(@this.TextEnabledPath) { Converter = DisabledBindingConverterForeground, Mode = BindingMode.OneWay }));
                style.Setters.Add(new Setter(ForegroundProperty, new Binding(@this.TextEnabledPath) { Converter = DisabledBindingConverterForeground, Mode = BindingMode.OneWay }));

                textboxStyle.Setters.Add(new Setter(TextBlock.BackgroundProperty, new Binding(@this.TextEnabledPath) { Converter = DisabledBindingConverterBackground, Mode = BindingMode.OneWay }));
                style.Setters.Add(new Setter(TextBlock.BackgroundProperty, new Binding(@this.TextEnabledPath) { Converter = DisabledBindingConverterBackground, Mode = BindingMode.OneWay }));

                textboxStyle.Setters.Add(new Setter(UIElement.OpacityProperty, new Binding(@this.TextEnabledPath) { Converter = DisabledBindingConverterOpacity, Mode = BindingMode.OneWay }));
                style.Setters.Add(new Setter(UIElement.OpacityProperty, new Binding(@this.TextEnabledPath) { Converter = DisabledBindingConverterOpacity, Mode = BindingMode.OneWay }));
            }

            // Both elements get the same IsEnabled binding; when it yields no value,
            // EnableFallback is used.
            style.Setters.Add(new Setter(UIElement.IsEnabledProperty, new Binding(@this.Enable) { FallbackValue = @this.EnableFallback }));
            textboxStyle.Setters.Add(new Setter(UIElement.IsEnabledProperty, new Binding(@this.Enable) { FallbackValue = @this.EnableFallback }));

            // Copying uses the same path through NumberConverter but without the Decimals
            // parameter that the editor passes.
            @this.ClipboardContentBinding = new Binding(@this.Path)
            {
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
                Converter = NumberConverter
            };
            @this.EditingElementStyle = textboxStyle;
            @this.ElementStyle = style;
        }

        /// <summary>
        /// The inputs are added as value, then enable, then unit; BlockConverter receives the
        /// values in that order, so any reordering here changes what it sees.
        /// </summary>
        private static MultiBinding MultiBindingBlock(CellEnabledNumericColumn column)
        {
            var multiBinding = new MultiBinding
                {
                    Converter = BlockConverter,
                    ConverterParameter = column.Format
                };
            multiBinding.Bindings.Add(new Binding(column.Path));

            // Without an Enable path, a constant source keeps the input count at three; for
            // example, with the defaults the second input is true.
            if (column.Enable.IsNull())
            {
                multiBinding.Bindings.Add(new Binding
                {
                    Source = column.EnableFallback
                });
            }
            else
            {
                multiBinding.Bindings.Add(new Binding(column.Enable)
                {
                    FallbackValue = column.EnableFallback,
                    Mode = BindingMode.OneWay
                });
            }

            // With no unit path the third input is a constant empty string; for example, Enable
            // and UnitPath both unset gives the inputs (value, true, "").
            multiBinding.Bindings.Add(column.UnitPath.IsNotNullOrEmpty()
                ? new Binding(column.UnitPath)
                {
                    FallbackValue = string.Empty,
                    Mode = BindingMode.OneWay
                }
                : new Binding { Source = string.Empty });

            return multiBinding;
        }
    }
}
