/*
 * A plain holder with no behaviour that pairs a WPF Point and Brush with Frequency, Amplitude and
 * DeltaY values, a Unit and SubUnits choice, and a ChartValueDisplay label.
 */
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Model;
using System.Windows.Media;
using Point = System.Windows.Point;

namespace Setpoint.Core.Domain.CMS
{
    public class VisualIntercept
    {
        public Point Pos { get; set; }
        public Brush Brush { get; set; }
        public double Frequency { get; set; }
        public double Amplitude { get; set; }
        public double DeltaY { get; set; }
        public Unit Unit { get; set; }
        public SubUnits SubUnit { get; set; }
        public ChartValueDisplay Label { get; set; }
    }
}
