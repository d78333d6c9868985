/*
 * Gives airgap danger and alert limit traces a single sample holding the asset's "Danger Under" or
 * "Alert Under" attribute value, read through Container.Provider. The limit traces are chosen by
 * their flags.
 */
using System;
using System.Collections.Generic;
using Normevex.Core;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.CoreDisplay.Interfaces;

// ReSharper disable CheckNamespace
// ReSharper disable InconsistentNaming

namespace Normevex.CoreDisplay.DataConverters
{
    public class AirGapLimitConverter : IDataConverter
    {
        /// <summary>
        /// Any failure reading the attribute or unboxing it to float, including a null value, is
        /// logged, and the method returns 0. A missing limit therefore becomes a 0 sample instead
        /// of an exception.
        /// </summary>
        private static float GetAttributeValue(Core.Interfaces.IAttributeProvider provider, Guid id, string attributeName)
        {
            try
            {
                var result = (float)provider.GetAttributeValue(Normevex.Core.Model.Guid<Normevex.Core.Interfaces.IAsset>.FromRaw(id), attributeName, DateTime.MinValue);
                return result;
            }
            catch (Exception e)
            {
                Log.AtError(e.ToString(), "GetAttributeValue");
                return 0;
            }
        }

        public void Convert(
            IList<TimeSeriesData> timeSeriesData, Trace trace,
            Container container, Core.Interfaces.IObjectIndexer config)
        {
            // Danger is checked first, so a trace flagged both ways gets only the danger limit. A
            // trace with neither flag keeps its NextSamples.
            if (trace.IsDangerLimit)
            {
                var value = GetAttributeValue(Container.Provider, trace.ChildId, "Danger Under");
                // The single sample is stamped with the current UTC time, not with a time from the
                // input series.
                trace.NextSamples = new List<DataSample>
                {
                    new DataSample(DateTime.UtcNow, value)
                };
                Log.AtDebug(string.Format("{0} has danger limit '{1}'", trace.Name, value));
            }
            else if (trace.IsAlertLimit)
            {
                var value = GetAttributeValue(Container.Provider, trace.ChildId, "Alert Under");
                trace.NextSamples = new List<DataSample>
                {
                    new DataSample(DateTime.UtcNow, value)
                };
                Log.AtDebug(string.Format("{0} has alert limit '{1}'", trace.Name, value)); 
            }
        }
    }
}
