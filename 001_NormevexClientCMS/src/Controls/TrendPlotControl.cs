using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

using Normevex.Core.Client;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Client.CMS.Commands;
using Normevex.Core.Domain;
using Normevex.CoreDisplay.Controls;

namespace Normevex.Client.CMS.Controls
{
    /// <summary>
    /// This represents a plot control that supports multiple axes,
    /// with a primary (left) and a secondary (right) axis.
    /// </summary>
    public class TrendPlotControl : MultipleAxisPlotControl
    {
        // The list of traces to plot.
        private ObservableCollection<Trace> Traces
        {
            // Read fresh from the DataContext on every access. Without a Container this yields a
            // new empty collection, so changes made through it are not kept.
            get
            {
                var container = DataContext as Container;
                return container != null ? container.Traces : new ObservableCollection<Trace>();
            }
        }

        /// <summary>
        /// A collection of Ranges that are restricted to only the Ranges that are not hidden.  Ordered in the
        /// way the user ordered Ranges.
        /// </summary>
        private List<AxisRange> VisibleRanges
        {
            // Rebuilt as a new list on every access, so each use re-filters Ranges; the order of
            // Ranges is kept, which the "first visible" picks rely on.
            get
            {
                return Ranges.Where(x => !x.IsHidden).ToList();
            }
        }

        /// <summary>
        /// Binds the primary/secondary commands so a trace passed as the command argument can move
        /// its range to the left or right axis.
        /// </summary>
        public TrendPlotControl()
        {
            UI.AddApplicationCommandBinding(CmsCommands.SetPrimaryAxis, SetPrimaryAxis);
            UI.AddApplicationCommandBinding(CmsCommands.SetSecondaryAxis, SetSecondaryAxis);
        }

        public ObservableCollection<AxisRange> InsidePlotRanges
        {
            get { return (ObservableCollection<AxisRange>)GetValue(InsidePlotRangesProperty); }
            set { SetValue(InsidePlotRangesProperty, value); }
        }

        /// <summary>
        /// Defines the ranges that are shown inside the plot, i.e. those used by neither the left nor the right axis.
        /// </summary>
        public static readonly DependencyProperty InsidePlotRangesProperty =
            DependencyProperty.Register("InsidePlotRanges",
                typeof(ObservableCollection<AxisRange>),
                typeof(TrendPlotControl),
                new UIPropertyMetadata(new ObservableCollection<AxisRange>()));

        /// <summary>
        /// Gets the AxisRange that contains the Trace that is on the secondary scale.
        /// </summary>
        public static readonly DependencyProperty SecondaryRangeProperty =
            DependencyProperty.Register("SecondaryRange",
                typeof(AxisRange),
                typeof(TrendPlotControl),
                new UIPropertyMetadata(new AxisRange()));

        public AxisRange SecondaryRange
        {
            get { return (AxisRange)GetValue(SecondaryRangeProperty); }
            set
            {
                // Flags are cleared on every trace before being set on the new range's traces, so
                // at most the traces of one range carry IsSecondaryScale.
                SetValue(SecondaryRangeProperty, value);
                if (Traces != null)
                {
                    Traces.RunForEach(t => t.IsSecondaryScale = false, false);
                }
                // Dereferences value directly, so assigning null throws; callers pass an empty
                // AxisRange instead.
                value.Traces.RunForEach(t => t.IsSecondaryScale = true, false);
                UpdateRightAxisAndInsideRanges();
            }
        }
        /// <summary>
        /// Defines the ShowRightAxis property.
        /// </summary>
        public static readonly DependencyProperty ShowRightAxisProperty =
            DependencyProperty.Register("ShowRightAxis",
                typeof(Boolean),
                typeof(TrendPlotControl),
                new UIPropertyMetadata(false));

        /// <summary>
        /// If the right axis is visible.
        /// </summary>
        public bool ShowRightAxis
        {
            get { return (bool)GetValue(ShowRightAxisProperty); }
            set { SetValue(ShowRightAxisProperty, value); }
        }

        /// <summary>
        /// Adds trace to a different range than the "primary" range.
        /// </summary>
        protected override AxisRange AddAlternateYAxes(Trace trace)
        {
            // The base adds the range first; the secondary check below needs the new range to be
            // in VisibleRanges.
            var range = base.AddAlternateYAxes(trace);
            CreateAlternateYAxes(trace);

            // Picks a default secondary when none is set or the current one is hidden or gone, so
            // the right axis always shows a visible range.
            if (SecondaryRange.Title == string.Empty || VisibleRanges.All(x => x.Title != SecondaryRange.Title))
            {
                SetDefaultSecondary();
            }

            UpdateRightAxisAndInsideRanges();

            return range;
        }

        /// <summary>
        /// Updates the ShowRightAxis property.
        /// Shows it if there are more ranges than just the YPrimaryRange.
        /// </summary>
        private void UpdateRightAxisAndInsideRanges()
        {
            // 1 when the primary range is visible, else 0. For example, three visible ranges with
            // a visible primary means two are left, so the right axis shows and one range goes
            // inside the plot.
            var showPrim = VisibleRanges.Any(x => x.Title == YPrimaryRange.Title) ? 1 : 0;
            ShowRightAxis = VisibleRanges.Count > showPrim;

            //Set middle scales
            InsidePlotRanges = VisibleRanges.Count > showPrim
                ? new ObservableCollection<AxisRange>(VisibleRanges.Where(x => NotUsedByLeftRightAxis(x)))
                : new ObservableCollection<AxisRange>();
        }

        /// <summary>
        /// Ranges are matched by title, not reference, so two ranges with the same title count as
        /// the same axis.
        /// </summary>
        private bool NotUsedByLeftRightAxis(AxisRange axisRange)
        {
            return axisRange.Title != YPrimaryRange.Title &&
                axisRange.Title != SecondaryRange.Title;
        }

        /// <summary>
        /// Handles the dependancy property changed event
        /// which in turn handles the DataContext change.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            try
            {
                if (e.Property.Name == "DataContext")
                {
                    var data = DataContext as Container;
                    if (data != null)
                    {
                        // Flags are read before the base handles the new DataContext, because the
                        // base rebuilds the ranges and the flags are then reapplied.
                        var foundPrim = data.Traces.FirstOrDefault(x => x.IsPrimaryScale);
                        var foundSec = data.Traces.FirstOrDefault(x => x.IsSecondaryScale);

                        base.OnPropertyChanged(e);

                        //Handle Primary
                        if (foundPrim != null)
                        {
                            // Guid.Empty only fills the command-handler signature; the argument is
                            // not read.
                            SetPrimaryAxis(Guid.Empty, foundPrim);
                        }
                        else
                        {
                            SetDefaultPrimary(data.Traces);
                        }

                        // With fewer than two ranges there is nothing for a right axis, so the
                        // secondary is left unchanged.
                        if (Ranges.Count < 2)
                        {
                            //Just one range so return
                            return;
                        }

                        //Handle Secondary
                        if (foundSec != null)
                        {
                            SetSecondaryAxis(Guid.Empty, foundSec);
                        }
                        else
                        {
                            SetDefaultSecondary();
                        }
                    }
                    else
                    {
                        base.OnPropertyChanged(e);
                    }
                }
                else
                {
                    base.OnPropertyChanged(e);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed so a bad DataContext cannot bring down the
                // control.
                ex.Log("Plot Control Property changed..");
            }
        }

        /// <summary>
        /// Delete a trace from all ranges that contain it.
        /// </summary>
        protected override void DeleteRanges(Trace trace)
        {
            // Matching ranges are collected first and removed after the loop, because Ranges
            // cannot be changed while it is being enumerated.
            var removedFrom = new List<AxisRange>();
            foreach (var range in Ranges)
            {
                if (range.Remove(trace))
                {
                    removedFrom.Add(range);
                }
            }

            //Also remove from main range.
            removedFrom.Each(r =>
            {
                Ranges.Remove(r);
            });
            // The primary is replaced only when it lost the trace and no visible range with its
            // title is left; with no visible ranges it is kept.
            if (YPrimaryRange != null && YPrimaryRange.Remove(trace) &&
                VisibleRanges.Count > 0 &&
                VisibleRanges.All(x => x.Title != YPrimaryRange.Title))
            {
                Ranges = SortForPrimary(Ranges);
                YPrimaryRange = VisibleRanges.FirstOrDefault();
                UpdatePrimaryScaleTraces();
            }

            // The secondary is re-picked when it has no title or no longer matches a visible
            // range; otherwise only the right axis and inside ranges are refreshed.
            if (SecondaryRange.Title == string.Empty || VisibleRanges.All(x => x.Title != SecondaryRange.Title))
            {
                SetDefaultSecondary();
            }
            else
            {
                UpdateRightAxisAndInsideRanges();
            }
        }

        #region Setting axes methods

        /// <summary>
        /// Sets the primary (left) axis from scratch.
        /// 
        /// Finds another range to use if the new primary does not have units.
        /// Orders so that the new primary is shoen on the left.
        /// </summary>
        public void SetDefaultPrimary(ObservableCollection<Trace> chartDataTraces)
        {
            //Move the unchanged to the front
            var ordered = new ObservableCollection<AxisRange>() { YPrimaryRange };
            // The current primary is placed first, so when sorting ties it is the one kept.
            ordered.Append(VisibleRanges);
            var sortedRanges = SortForPrimary(ordered);

            if (sortedRanges.Count > 0)
            {
                // Can be null when no trace has this title; SetPrimaryAxis then casts null and
                // reads it.
                var trace = chartDataTraces.FirstOrDefault(x => AxisRange.GetTraceTitle(x) == sortedRanges[0].Title);
                SetPrimaryAxis(Guid.Empty, trace);
            }
        }

        /// <summary>
        /// Sets the secondary (right) axis from scratch.
        /// 
        /// Orders so that the new secondary is shown on the right.
        /// </summary>
        public void SetDefaultSecondary()
        {
            // Sorting first means the FirstOrDefault below takes the best secondary candidate, not
            // just the first one added.
            Ranges = SortForSecondary(Ranges);

            var showPri = VisibleRanges.Any(x => x.Title == YPrimaryRange.Title) ? 1 : 0;
            SecondaryRange = VisibleRanges.Count > showPri
                ? VisibleRanges.FirstOrDefault(x => x.Title != YPrimaryRange.Title)
                : new AxisRange();
        }

        /// <summary>
        /// Update the Traces that are on the scale.
        /// </summary>
        private void UpdatePrimaryScaleTraces()
        {
            if (Traces != null)
            {
                // Every flag is cleared first so traces from an earlier primary do not stay
                // marked.
                Traces.RunForEach(t => t.IsPrimaryScale = false, false);
            }
            if (YPrimaryRange != null && !YPrimaryRange.NoTraces)
            {
                YPrimaryRange.Traces.ForEach(t => t.IsPrimaryScale = true);
            }
        }

        /// <summary>
        /// Sets the primary (left) axis. 
        /// </summary>
        public void SetPrimaryAxis(Guid id, object parameter)
        {
            // The argument must be a Trace; any other type throws here and a null argument throws
            // inside GetTraceTitle.
            var newPrim = AxisRange.GetTraceTitle((Trace)parameter);
            var newPrimaryRange = VisibleRanges.FirstOrDefault(x => x.Title == newPrim);
            // The primary only changes when the current one holds traces and has a different
            // title, and a visible range has the new title.
            if (YPrimaryRange != null && !YPrimaryRange.NoTraces && YPrimaryRange.Title != newPrim &&
                newPrimaryRange != null)
            {
                YPrimaryRange = newPrimaryRange;
                // Ranges in degrees are drawn reversed.
                YPrimaryRange.IsReversed = ((Trace)parameter).ScaleType.UnitId == Unit.DegreeId;
                HandleYAxisChangingStyles(YPrimaryRange, true);
            }
            UpdatePrimaryScaleTraces();
            UpdateRightAxisAndInsideRanges();
        }

        /// <summary>
        /// Sets the secondary (right) axis.
        /// </summary>
        public void SetSecondaryAxis(Guid id, object parameter)
        {
            var trace = (Trace)parameter;
            var newSecondaryRangeTitle = AxisRange.GetTraceTitle(trace);
            // Returning early leaves trace flags and the inside ranges as they are.
            if (SecondaryRange.Title == newSecondaryRangeTitle)
            {
                //Indicates it is already secondary just return
                return;
            }

            var found = VisibleRanges.FirstOrDefault(x => x.Title == newSecondaryRangeTitle);
            // Falls back to an empty range when the title is not visible, which clears the right
            // axis.
            SecondaryRange = found ?? new AxisRange();
        }

        #endregion

    }

}
