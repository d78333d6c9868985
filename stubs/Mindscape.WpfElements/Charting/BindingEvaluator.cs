// Stand-in for the Mindscape WPF Elements library: only the members this project calls. Written from its callers.
namespace Mindscape.WpfElements.Charting
{
    using System.Windows;
    using System.Windows.Data;

    /// <summary>
    /// Reads the value a series binding (such as XBinding) gives for one data item.
    /// </summary>
    internal sealed class BindingEvaluator : DependencyObject
    {
        private static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            "Value", typeof(object), typeof(BindingEvaluator), new PropertyMetadata(null));

        public static object Evaluate(BindingBase binding, object item)
        {
            if (binding == null || item == null)
            {
                return null;
            }

            var source = binding as Binding;
            var copy = source == null
                ? new Binding { Source = item }
                : new Binding
                {
                    Path = source.Path,
                    Converter = source.Converter,
                    ConverterParameter = source.ConverterParameter,
                    Source = item,
                    Mode = BindingMode.OneTime,
                };

            var evaluator = new BindingEvaluator();
            BindingOperations.SetBinding(evaluator, ValueProperty, copy);
            var value = evaluator.GetValue(ValueProperty);
            BindingOperations.ClearBinding(evaluator, ValueProperty);
            return value;
        }
    }
}
