using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Domain.Service;
using Normevex.Core.Extensions;

namespace Normevex.Core.Service.Adapter
{
    /// <summary>
    /// Checks shared by the adapter validators and collectors: names given to several racks, and
    /// whether a rack's collection configuration changed.
    /// </summary>
    public static class AdapterService
    {
        /// <summary>
        /// The value of one device attribute for every device, as text; a missing value gives an
        /// empty string.
        /// </summary>
        public static IList<string> GetAllAttributeNames(IEnumerable<AdapterDeviceRecordView> devices, string attributeName)
        {
            return devices.Select(device => device[attributeName]?.ToString() ?? string.Empty).ToList();
        }

        /// <summary>
        /// True when the name stands more than once in the list of all names (the device's own
        /// name is one of them). An empty name is never a duplicate.
        /// </summary>
        public static bool IsDuplicateName(string name, IList<string> allNames)
        {
            return !string.IsNullOrEmpty(name) && allNames.Count(n => n == name) > 1;
        }

        /// <summary>
        /// True when both configurations hold the same stored values.
        /// </summary>
        public static bool RackConfigIsSame(RackCollectionConfiguration current, RackCollectionConfiguration updated)
        {
            return current != null && current.AllPropertiesAreSame(updated);
        }
    }
}
