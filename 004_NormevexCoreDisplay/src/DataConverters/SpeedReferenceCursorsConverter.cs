/*
 * Marks a spaced-out subset of incoming samples as cursors by setting their Size to CursorSize, so
 * dots appear at intervals along the trace. Convert takes the samples already on the trace and the
 * pending ones and calls AddCursors with the container's AmplitudeMaximum as scale distance.
 * AddCursors takes the starting point and the X/Y step sizes either from the last cursor already
 * present before the new batch or from the first new sample. CalculateIntervals then walks the new
 * samples and marks those far enough from the last marked point. The dot limit and the Y step
 * depend on the vector math flag given to the constructor.
 */
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Normevex.Core;

namespace Normevex.CoreDisplay.DataConverters
{
    public class SpeedReferenceCursorsConverter : IDataConverter
    {
        /// <summary>
        /// Existing cursors are recognised by exact equality of Size with this value.
        /// </summary>
        public const double CursorSize = 8.0;
        private const int MaxDotsPerSCLPlot = 15;
        private const int MaxDotsPerPolarPlot = 15;
        /// <summary>
        /// Fixed Y step in vector math mode, in the units of sample Y.
        /// </summary>
        private const double DeltaPhase = 20;

        /// <summary>
        /// The scale distance is cut into SectionsPerPlot sections of PointsPerSection points each
        /// to give the finer minimum spacing between cursors.
        /// </summary>
        private const int SectionsPerPlot = 5;
        private const int PointsPerSection = 1;

        bool use_vector_math;

        public SpeedReferenceCursorsConverter(bool use_vector_math = false)
        {
            this.use_vector_math = use_vector_math;
        }

        public void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container, IObjectIndexer config)
        {
            if (container.IsNotNull())
            {
                var existing_samples = trace.GetEffectiveSamples().ToList();
                var samples = trace.NextSamples == null || trace.NextSamples.Count == 0 ? trace.AddSamples : trace.NextSamples;

                AddCursors(existing_samples, samples, container.AmplitudeMaximum);
            }
        }

        public void AddCursors(IList<DataSample> existing, IList<DataSample> new_samples, double scale_distance)
        {
            double stepSizeX = 0.0d;
            double stepSizeY = 0.0d;
            double xMax = 0.0;
            double xMin = 0.0;
            double yMax = 0.0;
            double yMin = 0.0;
            if (new_samples.IsNotNull() && new_samples.Count > 0)
            {
                // This list is filtered, not sorted: null and fabricated samples are dropped and
                // the incoming order is kept.
                var sorted_new_samples = new_samples.Where(s => s.IsNotNull() && !s.IsFabricated).ToList();
                if (sorted_new_samples.Count > 0)
                {
                    var first_time = sorted_new_samples.First().DateTime;
                    var previous_point = new Point();
                    var number_of_existing_cursors = 0;

                    if (existing.IsNotNull() && existing.Count > 0)
                    {
                        // Only a cursor dated before the first new sample can continue the
                        // spacing; then the step sizes come from the whole existing list and its
                        // cursor count carries over, so the first new sample is not forced to be a
                        // cursor.
                        var last_existing_cursor = existing.LastOrDefault(e => e.IsNotNull() && e.Size == CursorSize && e.DateTime < first_time);
                       
                        if (last_existing_cursor.IsNotNull())
                        {
                            previous_point = new Point(last_existing_cursor.Double, last_existing_cursor.Y);

                            GetXandYStepSize(existing, ref stepSizeX, ref stepSizeY, ref xMax, ref xMin, ref yMax, ref yMin);  

                            number_of_existing_cursors = existing.Where(s => s.IsNotNull() && s.Size == CursorSize).Count();
                        }
                        else
                        {
                            var previous = sorted_new_samples.FirstOrDefault();
                            if (previous.IsNotNull())
                            {
                                previous_point = new Point(previous.Double, previous.Y);

                                GetXandYStepSize(sorted_new_samples, ref stepSizeX, ref stepSizeY, ref xMax, ref xMin, ref yMax, ref yMin);
                            }
                        }
                    }
                    else
                    {
                        // The filtered list has at least one entry here, so previous is not null.
                        var previous = sorted_new_samples.FirstOrDefault();
                        previous_point = new Point(previous.Double, previous.Y);

                        GetXandYStepSize(sorted_new_samples, ref stepSizeX, ref stepSizeY, ref xMax, ref xMin, ref yMax, ref yMin);
                    }

                    var interpolated_samples = new Queue<DataSample>();
                    
                    // Cursors are marked directly on the filtered samples, which are the same
                    // objects held by new_samples, so the Size changes reach the trace.
                    CalculateIntervals(sorted_new_samples, 
                        previous_point, 
                        stepSizeX, 
                        stepSizeY, 
                        s => interpolated_samples.Enqueue(s),
                        scale_distance,
                        xMax, 
                        xMin, 
                        yMax, 
                        yMin,
                        number_of_existing_cursors);

                    if (interpolated_samples.Count > 0) 
                    {
                        MessageBox.Show("interpolated_samples.Count > 0");
                        InsertSamples(new_samples, interpolated_samples);
                    }
                }
            }
        }

        /// <summary>
        /// Merges queued samples into new_samples by time: the queue head goes before the first
        /// non-null entry with a later DateTime and is marked as a cursor. Only the head is
        /// compared, so queue order decides insertion order. Entries left once the list ends are
        /// not inserted.
        /// </summary>
        private void InsertSamples(IList<DataSample> new_samples, Queue<DataSample> interpolated_samples)
        {
            var i = 0;
            DataSample interpolated_sample = null;
            if(interpolated_samples.Count > 0)
            {
                interpolated_sample = interpolated_samples.Dequeue();
            }

            while (i < new_samples.Count && interpolated_sample != null)
            {
                if (new_samples[i] != null && interpolated_sample.DateTime < new_samples[i].DateTime)
                {
                    interpolated_sample.Size = CursorSize;
                    new_samples.Insert(i, interpolated_sample);
                    if (interpolated_samples.Count > 0)
                    {
                        interpolated_sample = interpolated_samples.Dequeue();
                    }
                    else
                    {
                        interpolated_sample = null;
                    }
                    // Step past the inserted sample so the next comparison is against the same
                    // original entry.
                    i++;
                }
                else 
                {
                    i++;
                }
            }
        }

        private void CalculateIntervals(
            IList<DataSample> samples, 
            Point previous_point, 
            double stepDistance_x, 
            double stepDistance_y, 
            Action<DataSample> adder, 
            double scale_distance,
            double max_x,
            double min_x,
            double max_y,
            double min_y,
            int dot_count)
        {
            if (samples.IsNotNull())
            {
                if(dot_count == 0)
                {
                    // With no earlier cursors the last sample is marked, so the newest point
                    // carries a dot.
                    samples.Last().Size = CursorSize;
                }

                if(!use_vector_math)
                {
                    // Outside vector mode half the scale is used: AmplitudeMaximum 100 gives 50,
                    // then 50 / 5 sections / 1 point = a spacing of 10 in both X and Y.
                    scale_distance /= 2;
                }

                var s = scale_distance / SectionsPerPlot;
                var delta_x = s / PointsPerSection;
                var delta_y = delta_x;

                int i = 0;
                foreach (var sample in samples)
                {
                    if (sample.IsNotNull())
                    {
                        var point = new Point(sample.Double, sample.Y);

                        var deltaX = CalculateDeltaX(previous_point, point);
                        var deltaY = CalculateDeltaY(previous_point, point);

                        if (use_vector_math)
                        {
                            // In vector mode the Y spacing grows as X shrinks: with max_x 100, a
                            // sample at X 50 needs a Y change of 20 * 100 / 50 = 40.
                            delta_y = DeltaPhase * max_x / sample.Double;
                        }


                        // A sample is a candidate when it has moved a full step in X or Y from the
                        // last cursor, when no cursor exists yet, or when it sits on an X or Y
                        // extreme of the range.
                        if (Math.Abs(deltaX) >= stepDistance_x || Math.Abs(deltaY) >= stepDistance_y || dot_count == 0 || sample.Double == max_x || sample.Y == max_y || sample.Double == min_x || sample.Y == min_y)
                        {
                            var checkx = Math.Abs(deltaX) >= delta_x;
                            var checky = Math.Abs(deltaY) >= delta_y;
                            // Candidates must also clear the finer section spacing, unless this is
                            // the first cursor.
                            if (checkx || checky || dot_count == 0)
                            {
                                previous_point = point;

                                sample.Size = CursorSize;

                                dot_count++;

                                // A jump of 1.6 steps or more leaves a gap, so the preceding
                                // sample is also marked when it lies at least one section spacing
                                // from this sample in X or Y.
                                if (Math.Abs(deltaX) >= 1.6 * stepDistance_x || Math.Abs(deltaY) >= 1.6 * stepDistance_y)
                                {
                                    //manual fill
                                    if (i != 0)
                                    {
                                        var old_sample_point = new Point(samples.ElementAt(i - 1).Double, samples.ElementAt(i - 1).Y);

                                        if (Math.Abs(CalculateDeltaX(old_sample_point, point)) >= delta_x || Math.Abs(CalculateDeltaY(old_sample_point, point)) >= delta_y)
                                        {
                                            if (Math.Abs(CalculateDeltaX(previous_point, old_sample_point)) >= delta_x || Math.Abs(CalculateDeltaY(previous_point, old_sample_point)) >= delta_y)
                                            {
                                                samples.ElementAt(i - 1).Size = CursorSize;
                                            }
                                        }
                                        // The count rises whether or not the preceding sample was
                                        // marked.
                                        dot_count++;
                                    }
                                }

                                // Marking stops once the count passes twice the limit, e.g. at 31
                                // with the limit of 15; later samples keep their size.
                                if (use_vector_math)
                                {
                                    if (dot_count > MaxDotsPerPolarPlot * 2)// dot_count exceeds limit of dots
                                    {
                                        break;
                                    }
                                }
                                else
                                {
                                    if (dot_count > MaxDotsPerSCLPlot * 2)// dot_count exceeds limit of dots
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    // i is the position of sample in samples, counting null entries too, for the
                    // ElementAt lookups above.
                    i++;

                }
            }
        }

        private DataSample FindPrevious(IList<DataSample> existing, IList<DataSample> new_samples)
        {
            var previous = existing.LastOrDefault(s => s.IsNotNull() && !s.IsFabricated);
            if (previous == null)
            {
                previous = new_samples.FirstOrDefault();
            }
            if (previous.IsNotNull())
            {
                return previous;
            }
            return null;
        }

        private double CalculateDeltaX(Point previous, Point current)
        {
            return current.X - previous.X;
        }

        private double CalculateDeltaY(Point previous, Point current)
        {
            return current.Y - previous.Y;
        }

        /// <summary>
        /// Scans non-null samples for the X and Y extremes and divides each range by the dot limit
        /// of 15 to get the step that makes a sample a cursor candidate; X from 0 to 300 gives a
        /// step of 20. In vector mode the Y step is fixed at DeltaPhase. With no non-null samples
        /// the extremes keep their starting sentinel values.
        /// </summary>
        private void GetXandYStepSize(IList<DataSample> samples, ref double step_size_x, ref double step_size_y, ref double max_x, ref double min_x, ref double max_y, ref double min_y)
        {
            max_x = double.MinValue;
            min_x = double.MaxValue;
            max_y = max_x;
            min_y = min_x;

            foreach (var item in samples)
            {
                if (item.IsNotNull())
                {
                    if (item.Double > max_x)
                    {
                        max_x = item.Double;
                    }
                    if (item.Y > max_y)
                    {
                        max_y = item.Y;
                    }
                    if (item.Double < min_x)
                    {
                        min_x = item.Double;
                    }
                    if (item.Y < min_y)
                    {
                        min_y = item.Y;
                    }
                }
            }
            {
                int max = MaxDotsPerSCLPlot;

                if(use_vector_math)
                {
                    max = MaxDotsPerPolarPlot;
                }

                var distance_x = Math.Abs(max_x - min_x);
                var distance_y = Math.Abs(max_y - min_y);
                step_size_x = (distance_x / max);
                step_size_y = (distance_y / max);

                if (use_vector_math)
                {
                    step_size_y = DeltaPhase;
                }
            }
        }
    }
}
