using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Domain;

namespace Normevex.Core.Extensions
{
    /// <summary>
    /// Filters over measurement views.
    /// </summary>
    public static class MeasurementRecordViewExtensions
    {
        /// <summary>
        /// Keeps only the measurements instantiated on a monitor module (not the SAM, RCM, empty
        /// or front-panel slots).
        /// </summary>
        public static IEnumerable<MeasurementRecordView> RemoveNotIsMonitorTemplateInstantiations(this IEnumerable<MeasurementRecordView> views)
        {
            return views.Where(v => v.Module != null && v.Module.IsMonitor);
        }
    }
}
