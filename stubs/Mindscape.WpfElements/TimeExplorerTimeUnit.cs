// Stand-in for the Mindscape WPF Elements library: only the members this project calls. Written from its callers.
namespace Mindscape.WpfElements
{
    using System;

    /// <summary>
    /// One labelled span of time on a time explorer.
    /// </summary>
    public class TimeExplorerTimeUnit
    {
        public string Label { get; set; }

        public DateTime StartDateTime { get; set; }

        public DateTime EndDateTime { get; set; }

        public override string ToString()
        {
            return Label;
        }
    }
}
