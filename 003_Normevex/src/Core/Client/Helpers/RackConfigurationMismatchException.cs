/*
 * Reports a configured rack version that differs from the running one by passing the translated
 * template and both versions, configured first, to FormatExceptionMessage.
 */
using Normevex.Core.Extensions;

namespace Normevex.Core.Client.Helpers
{
    public class RackConfigurationMismatchException : SetpointConfigurationException
    {
        public RackConfigurationMismatchException(int configuredVersion, int runningVersion)
            : base(SetpointConfigurationException.FormatExceptionMessage("RackErrorStatus_RackConfigurationMismatch".Translate(), configuredVersion.ToString(), runningVersion.ToString()))
        {
        }
    }
}
