using System.Globalization;
using Normevex.Core.Domain;

namespace Setpoint.Core.Extensions
{
    public static class ModuleExtensions
    {
        /// <summary>
        /// The slot number (as text) if set, otherwise the Slot Name.
        /// </summary>
        public static string SlotNameOrSlotNumberUI(this Module module)
        {
            // A slot number of zero means unset, so the slot name is shown instead. Invariant
            // culture keeps digits the same in every locale.
            return (module.SlotNumberUI != 0) ?
                module.SlotNumberUI.ToString(CultureInfo.InvariantCulture) :
                module.SlotName;
        }
    }
}
