/*
 * Picks out which trace samples are drawn as larger cursor dots, so that a plot shows a limited,
 * roughly evenly spaced set of markers. Convert takes the newly arrived samples, estimates the
 * plot scale from their largest distance from the origin, and passes them to AddCursors together
 * with the trace's existing samples. AddCursors finds a starting point and step sizes, either from
 * dots already placed or from the new samples alone. CalculateIntervals then walks the new samples
 * and sets Size to CursorSize on those that have moved far enough, in place, on the shared
 * DataSample objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Normevex.Core;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;

namespace Normevex.Client.CMS.DataConverters
{
	public class SclSpeedReferenceAdder : CoreDisplay.Interfaces.IDataConverter
	{
		/// <summary>
		/// Besides setting the drawn size, this value marks a sample as a dot: existing samples
		/// whose Size equals it are what count as previously placed dots.
		/// </summary>
		public const double CursorSize = 8.0;

		/// <summary>
		/// The bounding box of the samples is split into this many steps per axis, and a single
		/// pass stops once it has placed more than twice this many dots.
		/// </summary>
		public const int MaxDotsPerSclPlot = 15;
		private const int SectionsPerPlot = 5;
		private const int PointsPerSection = 1;

		public void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container,
			IObjectIndexer config)
		{
			if (container == null) //CmsDisplay has a Container, CmsConfigDisplay does not.
				return;

			var oldNewDataSamples = trace.NextSamples.IsNullOrEmpty() ? trace.AddSamples : trace.NextSamples;
			oldNewDataSamples = oldNewDataSamples ?? new List<DataSample>();
			// The scale is the ceiling of the largest magnitude among the samples, so one at (3,
			// 4.2) gives ceil(5.22) = 6. It falls back to the container maximum only when every
			// sample is null.
			var maxAmpltitude = oldNewDataSamples.Any(x => x != null)
				? Math.Ceiling(Math.Sqrt(oldNewDataSamples.Where(x => x != null)
					.Max(x => x.Double * x.Double + x.Y * x.Y)))
				: container.AmplitudeMaximum;

			var effectiveSamples = trace.GetEffectiveSamples().ToList();
			AddCursors(effectiveSamples, oldNewDataSamples, maxAmpltitude);
		}

		public void AddCursors(IList<DataSample> existing, IList<DataSample> newSamples, double scaleDistance)
		{
			var samples = newSamples.Where(s => s != null && s.IsFabricated == false).ToList();

			if (samples.IsNullOrEmpty())
				return;

			var stepDistanceX = 0.0;
			var stepDistanceY = 0.0;
			var maxX = 0.0;
			var minX = 0.0;
			var maxY = 0.0;
			var minY = 0.0;

			var firstTime = samples.First().DateTime;
			var previousPoint = new Point();
			var dotCount = 0;
			if (existing != null && existing.Count > 0)
			{
				// The anchor is the last dot placed before the first new sample, so spacing
				// carries on from what is already drawn and the dot count resumes from the
				// existing total.
				var previousSample = existing.LastOrDefault(e =>
					e != null && e.Size == CursorSize && e.DateTime < firstTime);

				if (previousSample != null)
				{
					previousPoint = new Point(previousSample.Double, previousSample.Y);
					GetXAndYStepSize(existing, out stepDistanceX, out stepDistanceY, out maxX, out minX, out maxY,
						out minY);
					dotCount = existing.Count(s => s != null && s.Size == CursorSize);
				}
				else
				{
					// With no earlier dot to anchor on, the first new sample is the starting point
					// and dotCount stays 0.
					previousSample = samples.FirstOrDefault();
					if (previousSample != null)
					{
						previousPoint = new Point(previousSample.Double, previousSample.Y);
						GetXAndYStepSize(samples, out stepDistanceX, out stepDistanceY, out maxX, out minX, out maxY,
							out minY);
					}
				}
			}
			else
			{
				// The early return on an empty list means samples has at least one element here,
				// so FirstOrDefault yields a real sample.
				var previousSample = samples.FirstOrDefault();
				previousPoint = new Point(previousSample.Double, previousSample.Y);
				GetXAndYStepSize(samples, out stepDistanceX, out stepDistanceY, out maxX, out minX, out maxY,
					out minY);
			}

			CalculateIntervals(samples, previousPoint, stepDistanceX, stepDistanceY, scaleDistance, maxX, minX, maxY,
				minY, dotCount);
		}

		private void CalculateIntervals(IList<DataSample> samples, Point previousPoint, double stepDistanceX,
			double stepDistanceY, double scaleDistance, double maxX, double minX, double maxY, double minY,
			int dotCount)
		{
			if (samples == null)
				return;
			// While no dot has been placed yet, the newest sample always becomes one.
			if (dotCount == 0)
				samples.Last().Size = CursorSize;

			// The minimum spacing is one tenth of the scale. A scale of 10 gives 5, then 5 / 5
			// sections = 1.0, and PointsPerSection of 1 leaves it at 1.0 on both axes.
			scaleDistance /= 2;
			var scaleSection = scaleDistance / SectionsPerPlot;
			var yCursorMin = scaleSection / PointsPerSection;
			
			var xCursorMin = yCursorMin;
			var ptIndex = 0;
			foreach (var s in samples)
			{
				if (s == null) continue;
				var point = new Point(s.Double, s.Y);
				var deltaX = CalculateDeltaX(previousPoint, point);
				var deltaY = CalculateDeltaY(previousPoint, point);
				// A sample is a candidate if it has moved one step on either axis from the last
				// dot, if no dot exists yet, or if it lies on the edge of the bounding box. Edge
				// samples still have to pass the minimum-spacing test below.
				if (Math.Abs(deltaX) >= stepDistanceX || Math.Abs(deltaY) >= stepDistanceY || dotCount == 0 ||
				    s.Double == maxX || s.Y == maxY || s.Double == minX || s.Y == minY)
				{
					var isAcceptableDistance = Math.Abs(deltaX) >= yCursorMin ||
					                           Math.Abs(deltaY) >= xCursorMin || dotCount == 0;
					if (isAcceptableDistance)
					{
						previousPoint = point;
						s.Size = CursorSize;
						dotCount++;
						// A jump of 1.6 steps or more on either axis means the path between dots
						// is sparse, so the sample just before this one may also be marked. Since
						// previousPoint was already moved to the current point, both tests measure
						// that earlier sample against the current point.
						if (Math.Abs(deltaX) >= 1.6 * stepDistanceX || Math.Abs(deltaY) >= 1.6 * stepDistanceY)
						{
							if (ptIndex != 0)
							{
								var previousPoint1 = new Point(samples.ElementAt(ptIndex - 1).Double,
									samples.ElementAt(ptIndex - 1).Y);
								if (Math.Abs(CalculateDeltaX(previousPoint1, point)) >= yCursorMin ||
								    Math.Abs(CalculateDeltaY(previousPoint1, point)) >= xCursorMin)
								{
									if (Math.Abs(CalculateDeltaX(previousPoint, previousPoint1)) >= yCursorMin ||
									    Math.Abs(CalculateDeltaY(previousPoint, previousPoint1)) >= xCursorMin)
										samples.ElementAt(ptIndex - 1).Size = CursorSize;
								}

								dotCount++;
							}
						}

						// This is the cap of 2 × 15 = 30 dots, which counts dots inherited from
						// existing samples as well.
						if (dotCount > MaxDotsPerSclPlot * 2) //preventing massive over-sampling of the plot
							return;
					}
				}

				ptIndex++;
			}
		}

		private double CalculateDeltaX(Point previous, Point current)
		{
			return current.X - previous.X;
		}

		private double CalculateDeltaY(Point previous, Point current)
		{
			return current.Y - previous.Y;
		}

		private void GetXAndYStepSize(IList<DataSample> samples, out double stepSizeX, out double stepSizeY,
			out double maxX, out double minX, out double maxY, out double minY)
		{
			maxX = double.MinValue;
			minX = double.MaxValue;

			maxY = double.MinValue;
			minY = double.MaxValue;
			foreach (var s in samples)
			{
				if (s == null) continue;
				if (s.Double > maxX)
					maxX = s.Double;
				if (s.Y > maxY)
					maxY = s.Y;
				if (s.Double < minX)
					minX = s.Double;
				if (s.Y < minY)
					minY = s.Y;
			}

			var maxDots = MaxDotsPerSclPlot;
			// An X range from -3 to 12 gives a step of 15 / 15 = 1.0.
			stepSizeX = Math.Abs((maxX - minX) / maxDots);
			stepSizeY = Math.Abs((maxY - minY) / maxDots);
		}
	}
}
