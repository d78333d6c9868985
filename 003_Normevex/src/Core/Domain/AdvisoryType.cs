using Normevex.Core.Model;

namespace Normevex.Core.Domain
{
    /// <summary>
    /// FSError and FSInfo can alarm regardless of app settings; NoError marks the end of the
    /// FSError errors.
    /// </summary>
    public enum AdvisoryType
    {
        Error,      // can alarm, if alarms are turned on and alarm actions are turned on and a transition
        Warning,    // can alarm
        Info,       // should never alarm
        FSError,    // Fail safe error // can alarm regardless of app settings
        FSInfo,     // Fail safe info - SSAM (can alarm regardless of app settings)
        NoError     // the end of the FSError errors 
    }
}
