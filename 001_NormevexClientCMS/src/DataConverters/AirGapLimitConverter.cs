/*
 * Supplies the single limit value for an air-gap limit trace. A danger trace reads the "Danger
 * Under" attribute of the trace's child asset, and an alert trace reads "Alert Under", both in the
 * trace's unit. The value becomes one sample stamped with the current UTC time and replaces
 * trace.NextSamples.
 */
using Autofac;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Interfaces;
using System;
using System.Collections.Generic;
using Normevex.Core.Domain;

namespace Normevex.Client.CMS.DataConverters
{
    public class AirGapLimitConverter : IDataConverter
    {
        /// <summary>
        /// Any exception is logged and turned into 0, so a failed lookup draws the limit at zero
        /// instead of stopping the conversion.
        /// </summary>
        private static float GetAttributeValue(IAttributeProvider provider, in Guid<IAsset> id, string attributeName, Unit unit)
        {
            try
            {
                // The id is copied to a local because an in parameter cannot be passed by ref.
                var assetId = id;
                return provider.GetAttributeValueOrDefault<float>(ref assetId, attributeName, uom: unit);
            }
            catch(Exception e)
            {
                Log.AtError(e.ToString(), "GetAttributeValue");
                return 0;
            }
        }

        public void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container,
            IObjectIndexer config)
        {
            float limitValue;

            // Danger is checked first, so a trace flagged as both gets the danger limit; a trace
            // flagged as neither keeps its previous samples.
            var isDanger = trace.IsDangerLimit;

            // Danger
            if (isDanger)
            {
                var childId = trace.ChildId;
                limitValue = GetAttributeValue(Container.Provider, in childId, "Danger Under", trace.Unit);
                trace.NextSamples = new List<DataSample> {new DataSample(DateTime.UtcNow, limitValue)};
                Log.AtDebug(string.Format("{0} has danger limit '{1}'", trace.Name, limitValue));
            }
            // Alert
            else if (trace.IsAlertLimit)
            {
                var childId = trace.ChildId;
                limitValue = GetAttributeValue(Container.Provider, in childId, "Alert Under", trace.Unit);
                trace.NextSamples = new List<DataSample> {new DataSample(DateTime.UtcNow, limitValue)};
                Log.AtDebug(string.Format("{0} has alert limit '{1}'", trace.Name, limitValue));
            }
        }
    }
}
