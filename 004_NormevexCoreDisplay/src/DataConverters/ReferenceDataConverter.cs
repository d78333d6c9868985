/*
 * Copies the points of the first HasManyReferences series related to the trace into
 * trace.NextSamples, keeping time, value and description. With no such series, NextSamples is left
 * as it was.
 */
using System.Linq;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;
using Normevex.Client.CMS.DataConverters;

namespace Normevex.CoreDisplay.DataConverters
{
	public class ReferenceDataConverter : IDataConverter
	{
		public void Convert(System.Collections.Generic.IList<Normevex.Core.TimeSeriesData> timeSeriesData, Normevex.Core.Domain.CMS.Trace trace, Normevex.Core.Domain.CMS.Container container, Normevex.Core.Interfaces.IObjectIndexer config)
		{
			var series = DataConverterHelpers.GetRelationedSeries(trace, timeSeriesData).ToList();
			var dependentSeries = DataConverterHelpers.GetTypeSpecificSeries(series, DataReference.HasManyReferences);

			if (dependentSeries.IsNotNull() && dependentSeries.Count > 0)
			{
				trace.NextSamples = new System.Collections.Generic.List<Normevex.Core.Domain.CMS.DataSample>();
				// Only the first matching reference series is used; any others are ignored.
				var reference = dependentSeries.FirstOrDefault();

				foreach (var normevexValue in reference.Points)
				{
					trace.NextSamples.Add(new DataSample(normevexValue.TimeValue, normevexValue.DataValue) { Description = normevexValue.Description });
				}
			}
		}
	}
}
