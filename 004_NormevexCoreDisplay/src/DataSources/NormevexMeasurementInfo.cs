/*
 * Pairs a list of AF measurement values with a separate list of AF status values.
 */
using OSIsoft.AF.Asset;
using System.Collections.Generic;

namespace Normevex.CoreDisplay.DataSources
{
    public class NormevexMeasurementInfo
    {
        /// <summary>
        /// Keeps the caller's list references without copying them or checking for null.
        /// </summary>
        public NormevexMeasurementInfo(IList<AFValue> values, IList<AFValue> statuses)
        {
            MeasurementValues = values;
            MeasurementStatuses = statuses;
        }

        public IList<AFValue> MeasurementValues { get; set; }
        public IList<AFValue> MeasurementStatuses { get; set; }
    }
}
