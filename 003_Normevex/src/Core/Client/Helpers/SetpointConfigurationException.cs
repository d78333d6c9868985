/*
 * Exceptions for rack setpoint configurations that cannot be used, each with a translated message.
 * The abstract base holds the translation keys and a formatting helper; each subclass translates
 * its own key and passes the text through string.Format. Only ObsoleteDataException fills
 * placeholders, with the data timestamp as {0} and the server timestamp as {1}.
 */
using System;
using Normevex.Core.Extensions;

namespace Normevex.Core.Client.Helpers
{
    [Serializable]
    public abstract class SetpointConfigurationException : Exception
    {

        protected SetpointConfigurationException(string message) : base(message) { }

        /// <summary>
        /// The translated text is used as a format string, so without arguments it must contain no
        /// placeholders, and any literal braces must be doubled or string.Format throws.
        /// </summary>
        protected static string FormatExceptionMessage(string format, params string[] args) {
            return string.Format(format, args);
        }

        /// <summary>
        /// Each key equals its own name and is resolved through Translate by the subclass that uses
        /// it.
        /// </summary>
        protected const string RackErrorStatus_InvalidConfigurationNothingToCollect = "RackErrorStatus_InvalidConfigurationNothingToCollect";

        protected const string RackErrorStatus_MissingSAMModule = "RackErrorStatus_MissingSAMModule";

        protected const string RackErrorStatus_MissingRackName = "RackErrorStatus_MissingRackName";

        protected const string RackErrorStatus_CorruptFastTrendData = "RackErrorStatus_CorruptFastTrendData";

        protected const string RackErrorStatus_CorruptData = "RackErrorStatus_CorruptData";

        protected const string RackErrorStatus_ObsoleteData = "RackErrorStatus_ObsoleteData";

        protected const string RackErrorStatus_RackConfigurationMismatch = "RackErrorStatus_RackConfigurationMismatch";

    }

    [Serializable]
    public class NoConfigurationToCollectException : SetpointConfigurationException
    {
        public NoConfigurationToCollectException() : base(FormatExceptionMessage(SetpointConfigurationException.RackErrorStatus_InvalidConfigurationNothingToCollect.Translate()))
        {
            //Constructor with no arguments
        }
    }
    [Serializable]
    public class MissingSAMModuleException : SetpointConfigurationException
    {
        public MissingSAMModuleException() : base(FormatExceptionMessage(SetpointConfigurationException.RackErrorStatus_MissingSAMModule.Translate()))
        {
            //Constructor with no arguments
        }
    }
    [Serializable]
    public class MissingRackNameException : SetpointConfigurationException
    {
        public MissingRackNameException() : base(FormatExceptionMessage(SetpointConfigurationException.RackErrorStatus_MissingRackName.Translate()))
        {
            //Constructor with no arguments
        }
    }
    [Serializable]
    public class ObsoleteDataException : SetpointConfigurationException
    {
        /// <summary>
        /// Arguments follow the format order rather than the parameter order: dataTimestamp fills
        /// {0}, serverTimestamp fills {1}, both through the default DateTime ToString.
        /// </summary>
        public ObsoleteDataException(DateTime serverTimestamp, DateTime dataTimestamp): base(FormatExceptionMessage(SetpointConfigurationException.RackErrorStatus_ObsoleteData.Translate(), dataTimestamp.ToString(), serverTimestamp.ToString()))
        {
        }
    }
}
