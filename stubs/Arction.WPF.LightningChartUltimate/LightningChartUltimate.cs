// Stand-in for the LightningChart Ultimate WPF library: only the members this project calls. Written from its callers.
namespace Arction.WPF.LightningChartUltimate
{
    using System;
    using System.Windows.Controls;
    using Arction.WPF.LightningChartUltimate.Views.View3D;
    using Arction.WPF.LightningChartUltimate.Views.ViewPie3D;
    using Arction.WPF.LightningChartUltimate.Views.ViewPolar;

    /// <summary>
    /// The chart control. It draws nothing: it holds its views (3D, pie 3D, polar) and their series,
    /// axes and settings so callers can set and read them.
    /// </summary>
    public class LightningChartUltimate : Control, IDisposable
    {
        private int updateDepth;

        public LightningChartUltimate()
            : this(null)
        {
        }

        public LightningChartUltimate(string licenseKey)
        {
            View3D = new View3D(this);
            ViewPie3D = new ViewPie3D(this);
            ViewPolar = new ViewPolar(this);
        }

        public ActiveView ActiveView { get; set; } = ActiveView.View3D;

        public View3D View3D { get; private set; }

        public ViewPie3D ViewPie3D { get; private set; }

        public ViewPolar ViewPolar { get; private set; }

        public ChartTitle Title { get; } = new ChartTitle();

        public string ChartName { get; set; }

        public Fill ChartBackground { get; } = new Fill();

        public ChartRenderOptions ChartRenderOptions { get; } = new ChartRenderOptions();

        /// <summary>
        /// True between BeginUpdate and the matching EndUpdate.
        /// </summary>
        public bool IsUpdating
        {
            get { return updateDepth > 0; }
        }

        /// <summary>
        /// Starts a batch of changes; calls may nest.
        /// </summary>
        public void BeginUpdate()
        {
            updateDepth++;
        }

        /// <summary>
        /// Ends a batch of changes.
        /// </summary>
        public void EndUpdate()
        {
            if (updateDepth > 0)
            {
                updateDepth--;
            }
        }

        public void Dispose()
        {
            View3D.PointLineSeries3D.Clear();
            ViewPolar.PointLineSeries.Clear();
            ViewPolar.Sectors.Clear();
            ViewPolar.Annotations.Clear();
            ViewPolar.Markers.Clear();
        }
    }
}
