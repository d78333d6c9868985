/*
 * Holds the state for one value shown alongside a polar chart: its brush, label, series and latest
 * data sample. The shown visibility combines a stored setting with the sample, so setting Sample
 * also re-notifies Visibility.
 */
namespace Normevex.CoreDisplay
{
    using System.Windows;
    using System.Windows.Media;
    using Normevex.Core.Domain.CMS;
    using Normevex.Core.Model;
    using Mindscape.WpfElements;
    using Mindscape.WpfElements.Charting;

    public class PolarChartValueDisplay : ViewModelBase
    {
        private PolarSeries _series;

        private DataSample sample;

        /// <summary>
        /// Starts collapsed, and only takes effect while a non-fabricated sample is present.
        /// </summary>
        private Visibility visibility = Visibility.Collapsed;

        /// <summary>
        /// Leaves Brush and PolarSeries null.
        /// </summary>
        public PolarChartValueDisplay(string label)
        {
            Label = label;
        }

        public PolarChartValueDisplay(Brush brush, PolarSeries series, string label)
        {
            Brush = brush;
            PolarSeries = series;
            Label = label;
        }

        public Brush Brush { get; private set; }

        public string Label { get; private set; }

        public Container Container { get; set; }

        public PolarSeries PolarSeries
        {
            get { return this._series; }
            set { Set(ref this._series, value, "PolarSeries"); }
        }

        public bool HasSpeed { get; set; }

        /// <summary>
        /// Has no setter, and HasSpeed raises no change notice, so bindings are not told when
        /// HasSpeed changes.
        /// </summary>
        public Visibility ShowSpeed
        {
            get
            {
                if (!this.HasSpeed)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        public Visibility Visibility
        {
            get
            {
                // For example, with the stored value Visible, a fabricated sample still yields
                // Collapsed.
                if (this.Sample == null || Sample.IsFabricated)
                {
                    return Visibility.Collapsed;
                }
                return this.visibility;
            }
            set { Set(ref this.visibility, value, "Visibility"); }
        }

        public DataSample Sample
        {
            get { return this.sample; }
            set
            {
                // Visibility is worked out from the sample, so it changes with it.
                if (Set(ref this.sample, value, "Sample"))
                {
                    // Runs only when Set returns true, so when Set reports no change, no extra
                    // Visibility notice is raised.
                    RaisePropertyChanged("Visibility");
                }
            }
        }
    }
}
