// Stand-in for the Mindscape WPF Elements library: only the members this project calls. Written from its callers.
namespace Mindscape.WpfElements.Charting.Axes
{
    /// <summary>
    /// Maps between the double values an axis is laid out in and the data objects they stand for.
    /// </summary>
    public abstract class AxisValueConverter
    {
        /// <summary>
        /// Returns the data object at the given axis value.
        /// </summary>
        public abstract object GetDataObjectAt(double value);
    }
}
