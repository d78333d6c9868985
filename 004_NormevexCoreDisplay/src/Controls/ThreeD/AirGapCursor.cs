/*
 * Cursor that reports one value per host trace with samples, read at the host's selected pole.
 * Alert and danger limit traces report their first sample, and other traces report the sample at
 * the selected pole index. Otherwise a sample at DateTime.MaxValue with value 0 is reported, also
 * after a logged exception.
 */
namespace Normevex.CoreDisplay.Controls.ThreeD
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics.CodeAnalysis;

	using Normevex.Core;
	using Normevex.Core.Domain.CMS;

	[ExcludeFromCodeCoverage]
	public class AirGapCursor : IHydroCursor, IDisposable
	{
		private IHydroHost host;

		public AirGapCursor(IHydroHost host)
		{
			this.host = host;
		}

		public IEnumerable<ChartValueDisplay> GetCurrentPosition()
		{
			var results = new List<ChartValueDisplay>();

			foreach (var trace in host.SortedTraces)
			{
				if (trace.DataSamples.Count == 0)
				{
					continue;
				}

				var sample = new DataSample(DateTime.MaxValue, 0);
				try
				{
					if (trace.IsDangerLimit || trace.IsAlertLimit)
				{
						sample = trace.DataSamples[0];
					}
					else
				{
						int idx = this.host.GetSelectedPoleIndex();
						if (idx >= 0 && trace.DataSamples.Count > idx)
						{
							sample = trace.DataSamples[idx];
						}
					}
				}
				catch(Exception ex)
				{
					Log.AtError(string.Format("Failed to to get DataSample object of selected pole {0}", ex), "GetCurrentPosition");
				}

				results.Add(
					new ChartValueDisplay
						{
							Sample = sample,
							Brush = trace.Brush,
							Trace = trace,
						});
			}
			return results;
		}

		/// <summary>
		/// Not implemented
		/// </summary>
		public void Draw()
		{
		}

		public void Move(int pole)
		{
			this.Draw();
		}

		public void Dispose()
		{
			// The host is cleared and released, so the cursor cannot be used after Dispose.
			this.host.ClearAll();
			this.host = null;
		}
	}
}
