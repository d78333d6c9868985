/*
 * Formats a service log message, writes it through Log at the requested level and returns the text
 * written. The message is prefixed with the collector's DisplayName, or with nothing when no
 * collector is given. The exception overload logs the exception first and then hands off to the
 * plain overload.
 */
using System;
using Normevex.Core;
using Normevex.Core.Extensions;

namespace Normevex.CoreDisplay.Services
{
    public static class ServiceAdapterLogger
    {
        public static string ServiceLog(string className, string functionName, LogAt logLevel, string message, Func<string> specificId, Normevex.Core.Interfaces.ICollector rackInfo = null, Exception ex = null)
        {
            // The id callback runs only when there is an exception, so building the id costs
            // nothing on the normal path.
            if (ex != null)
            {
                ex.Log(specificId.Invoke());
            }
            return ServiceLog(className, functionName, logLevel, message, rackInfo);
        }

        public static string ServiceLog(string className, string functionName, LogAt logLevel, string message, Normevex.Core.Interfaces.ICollector rackInfo = null)
        {
            // With no collector the prefix is empty, so "done" becomes ". done".
            var formattedMessage = $"{(rackInfo != null ? rackInfo.DisplayName : String.Empty)}. {message}";

            // Only LogAt.None adds the "(class::function)" suffix; its text then goes to the
            // default Debug branch.
            if (logLevel == LogAt.None)
            {
                formattedMessage = $"{(rackInfo != null ? rackInfo.DisplayName : String.Empty)}. {message} ({className}::{functionName})";
            }

            switch (logLevel)
            {
                case LogAt.Info:
                    Log.AtInfo(formattedMessage);
                    break;
                case LogAt.Warning:
                    Log.AtWarning(formattedMessage);
                    break;
                case LogAt.Error:
                    Log.AtError(formattedMessage);
                    break;
                // LogAt.None and any other level not listed above are written at Debug.
                default:
                    Log.AtDebug(formattedMessage);
                    break;
            }
            return formattedMessage;
        }
    }
}
