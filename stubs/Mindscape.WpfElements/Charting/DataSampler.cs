// Stand-in for the Mindscape WPF Elements library: only the members this project calls. Written from its callers.
namespace Mindscape.WpfElements.Charting
{
    /// <summary>
    /// Decides how many of a series' items are drawn.
    /// </summary>
    public abstract class DataSampler
    {
    }

    /// <summary>
    /// Draws at most MaxDataPointCount items.
    /// </summary>
    public class FixedSampleCountSampler : DataSampler
    {
        public int MaxDataPointCount { get; set; } = 1000;
    }
}
