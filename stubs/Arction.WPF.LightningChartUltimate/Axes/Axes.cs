// Stand-in for the LightningChart Ultimate WPF library: only the members this project calls. Written from its callers.
namespace Arction.WPF.LightningChartUltimate.Axes
{
    using System;
    using System.Windows.Media;

    /// <summary>
    /// The Y axis of the 3D view.
    /// </summary>
    public class AxisY3D
    {
        public double Minimum { get; set; }

        public double Maximum { get; set; } = 10;
    }

    /// <summary>
    /// The Z (depth) axis of the 3D view. A DateTime is placed on it as seconds since 1.1.1900.
    /// </summary>
    public class AxisZ3D
    {
        private static readonly DateTime Origin = new DateTime(1900, 1, 1);

        public double Minimum { get; set; }

        public double Maximum { get; set; } = 10;

        public double DateTimeToAxisValue(DateTime dateTime)
        {
            return (dateTime - Origin).TotalSeconds;
        }
    }

    public enum PolarGridTickmarkLocation
    {
        Outside,
        Hide,
    }

    /// <summary>
    /// An axis of the polar view: amplitude runs from MinAmplitude at the centre to MaxAmplitude at
    /// the rim; angles are in degrees from AngleOrigin, clockwise when Reversed.
    /// </summary>
    public class AxisPolar
    {
        public double MinAmplitude { get; set; }

        public double MaxAmplitude { get; set; } = 10;

        public ChartTitle Title { get; } = new ChartTitle();

        public ChartTitle Units { get; } = new ChartTitle();

        public Color AxisColor { get; set; }

        public double AxisThickness { get; set; } = 1;

        public PolarGridTickmarkLocation TickMarkLocation { get; set; }

        public GridOptions AngularGrid { get; } = new GridOptions();

        public GridOptions MajorGrid { get; } = new GridOptions();

        public GridOptions MinorGrid { get; } = new GridOptions();

        public int MajorDivCount { get; set; } = 5;

        public bool AngularLabelsVisible { get; set; } = true;

        public bool AmplitudeLabelsVisible { get; set; } = true;

        public bool AmplitudeAxisLineVisible { get; set; } = true;

        public Color LabelsColor { get; set; }

        public WpfFont LabelsFont { get; } = new WpfFont();

        public bool Reversed { get; set; }

        public double AngleOrigin { get; set; }

        /// <summary>
        /// The polar view this axis belongs to; sets the plot area used by CoordToValue.
        /// </summary>
        internal Views.ViewPolar.ViewPolar Owner { get; set; }

        /// <summary>
        /// Converts a position on the chart, in device-independent pixels, to an angle (degrees) and
        /// an amplitude on this axis. The plot area is the chart less the view's margins.
        /// </summary>
        public void CoordToValue(int x, int y, out double angle, out double amplitude)
        {
            angle = 0;
            amplitude = MinAmplitude;
            var chart = Owner == null ? null : Owner.Owner;
            if (chart == null || chart.ActualWidth <= 0 || chart.ActualHeight <= 0)
            {
                return;
            }

            var margins = Owner.Margins;
            var width = chart.ActualWidth - margins.Left - margins.Right;
            var height = chart.ActualHeight - margins.Top - margins.Bottom;
            var radius = Math.Min(width, height) / 2;
            if (radius <= 0)
            {
                return;
            }

            var dx = x - (margins.Left + (width / 2));
            var dy = (margins.Top + (height / 2)) - y;
            var degrees = Math.Atan2(dy, dx) * 180 / Math.PI;
            angle = Reversed ? AngleOrigin - degrees : degrees - AngleOrigin;
            angle = ((angle % 360) + 360) % 360;
            amplitude = MinAmplitude + (Math.Sqrt((dx * dx) + (dy * dy)) / radius * (MaxAmplitude - MinAmplitude));
        }
    }
}
