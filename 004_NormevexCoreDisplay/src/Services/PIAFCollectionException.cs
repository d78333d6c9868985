/*
 * Defines the exceptions raised when collecting data from PI and AF. Each subclass of
 * PIAFCollectionException passes a key constant through the Translate extension, uses the result
 * as a format string, and fills its numbered placeholders with the constructor's arguments through
 * FormatExceptionMessage. The key constants are protected, so only this class and its subclasses
 * can read them. The last two classes derive from the AF SDK's PIConnectionException and
 * PIException types instead.
 */
using Normevex.Core.Extensions;
using OSIsoft.AF.PI;
using System;
using System.Collections.Generic;

namespace Normevex.CoreDisplay.Services
{
    public class PIAFCollectionException : Exception
    {
        /// <summary>
        /// Each constant is a lookup key whose value equals its own name, not a readable message;
        /// the text shown to users comes from Translate.
        /// </summary>
        protected const string RackErrorStatus_InsufficientPrivileges = "RackErrorStatus_InsufficientPrivileges";
        protected const string RackErrorStatus_CannotConnect = "RackErrorStatus_CannotConnect";
        protected const string RackErrorStatus_InvalidRackConfiguration = "RackErrorStatus_InvalidRackConfiguration";
        protected const string RackErrorStatus_PIServerSecurityError = "RackErrorStatus_PIServerSecurityError";
        protected const string RackErrorStatus_FailToConnectAF = "RackErrorStatus_FailToConnectAF";
        protected const string RackErrorStatus_FailToConnectPISystem = "RackErrorStatus_FailToConnectPISystem";
        protected const string RackErrorStatus_CannotFindPIServer = "RackErrorStatus_CannotFindPIServer";
        protected const string RackErrorStatus_CannotConnectToPIServer = "RackErrorStatus_CannotConnectToPIServer";
        protected const string RackErrorStatus_CannotCreatePointsOnPIServer = "RackErrorStatus_CannotCreatePointsOnPIServer";
        protected const string RackErrorStatus_SetpointTemplatesNotImported = "RackErrorStatus_SetpointTemplatesNotImported";
        protected const string RackErrorStatus_SetpointTemplateFileNotFound = "RackErrorStatus_SetpointTemplateFileNotFound";
        protected const string RackErrorStatus_MissingBaseUOM = "RackErrorStatus_MissingBaseUOM";
        protected const string RackErrorStatus_DACNotEnabled = "RackErrorStatus_DACNotEnabled";
        protected const string RackErrorStatus_UnknownAFException = "RackErrorStatus_UnknownAFException";
        protected const string RackErrorStatus_FailToFindAF = "RackErrorStatus_FailToFindAF";

        /// <summary>
        /// A string[] converts to the object[] that string.Format expects, so each element fills
        /// its own placeholder. For example, "{0} on {1}" with ("PI1", "DB") gives "PI1 on DB". A
        /// placeholder index beyond the supplied arguments throws FormatException.
        /// </summary>
        public static string FormatExceptionMessage(string format, params string[] args)
        {
            return string.Format(format, args);
        }

        public PIAFCollectionException(string message)
            : base(message)
        {
        }
    }

    public class AFDatabaseConnectionException : PIAFCollectionException
    {
        /// <summary>
        /// Argument order fixes placeholder order: piSystemName fills {0} and afDatabaseName fills
        /// {1}.
        /// </summary>
        public AFDatabaseConnectionException(string piSystemName, string afDatabaseName)
            : base(PIAFCollectionException.FormatExceptionMessage(RackErrorStatus_FailToConnectAF.Translate(), piSystemName, afDatabaseName))
        {
        }
    }

    public class PISystemConnectionException : PIAFCollectionException
    {
        public PISystemConnectionException(string  piSystemName)
            : base(PIAFCollectionException.FormatExceptionMessage(RackErrorStatus_FailToConnectPISystem.Translate(), piSystemName))
        {
        }
    }

    public class PIServerConnectionException : PIAFCollectionException
    {
        public PIServerConnectionException(string piServerName)
            : base(PIAFCollectionException.FormatExceptionMessage(RackErrorStatus_CannotConnectToPIServer.Translate(), piServerName))
        {
        }
    }

    public class PIServerPointCreationException : PIAFCollectionException
    {
        /// <summary>
        /// Name and CurrentUserName are read before the base constructor runs, so a null piServer
        /// throws NullReferenceException rather than creating this exception.
        /// </summary>
        public PIServerPointCreationException(PIServer piServer)
            : base(PIAFCollectionException.FormatExceptionMessage(RackErrorStatus_CannotCreatePointsOnPIServer.Translate(), piServer.Name, piServer.CurrentUserName))
        {
        }
    }

    public class SetpointTemplatesNotImportedException : PIAFCollectionException
    {
        /// <summary>
        /// The reason text fills the third placeholder, {2}, after the system and database names.
        /// </summary>
        public SetpointTemplatesNotImportedException(string piSystemName, string afDatabaseName, string reason)
            : base(PIAFCollectionException.FormatExceptionMessage(RackErrorStatus_SetpointTemplatesNotImported.Translate(), piSystemName, afDatabaseName, reason))
        {
        }
    }

    public class SetpointTemplateNotFoundException : PIAFCollectionException
    {
        public SetpointTemplateNotFoundException(string path, string pattern)
            : base(PIAFCollectionException.FormatExceptionMessage(RackErrorStatus_SetpointTemplateFileNotFound.Translate(), path, pattern))
        {
        }
    }

    public class BaseUomMissingException : PIAFCollectionException
    {
        public BaseUomMissingException(string baseUom)
            : base(PIAFCollectionException.FormatExceptionMessage(RackErrorStatus_MissingBaseUOM.Translate(), baseUom))
        {
        }
    }

    public class PIAFUnauthorizedAccessException : PIAFCollectionException
    {
        /// <summary>
        /// Appends each item's Name() followed by a space, so the result keeps a trailing space.
        /// Items named Read and Write give "Read Write ", and an empty list gives an empty string.
        /// </summary>
        public static string FormatPermissionList(IList<OSIsoft.AF.AFSecurityItem> securities)
        {
            string result = string.Empty;
            securities.Each(sec => result += sec.Name() + " ");
            return result;
        }

        /// <summary>
        /// The permission list becomes the fourth argument, {3}, after the system, the database and
        /// the user.
        /// </summary>
        public PIAFUnauthorizedAccessException(string piSystem, string afDatabase, string user, IList<OSIsoft.AF.AFSecurityItem> missingPermissionList)
            : base(PIAFCollectionException.FormatExceptionMessage(RackErrorStatus_InsufficientPrivileges.Translate(), piSystem, afDatabase, user, FormatPermissionList(missingPermissionList)))
        {
        }
    }


    public class InvalidRackConfigurationException : PIAFCollectionException
    {
        /// <summary>
        /// Two translated strings are joined with a space before formatting, so the three arguments
        /// fill {0}, {1} and {2} wherever those placeholders appear across both parts.
        /// </summary>
        public InvalidRackConfigurationException(string piSystem, string afDatabase, string info)
            : base(PIAFCollectionException.FormatExceptionMessage(RackErrorStatus_InvalidRackConfiguration.Translate() + " " + "ContactNormevexService".Translate(), piSystem, afDatabase,info))
        {
        }
    }

    public class SetpointPiConnectionException : PIConnectionException
    {
        /// <summary>
        /// statusCode defaults to 0 when omitted, and null is always passed as the fourth
        /// base-constructor argument.
        /// </summary>
        public SetpointPiConnectionException(PIServer piServer, string message, int statusCode = 0) : base(piServer, message, statusCode, null)
        {
        }
    }

    public class SetpointPiException : PIException
    {
        /// <summary>
        /// Mirrors SetpointPiConnectionException but derives from the general PIException;
        /// statusCode again defaults to 0 and null fills the fourth base argument.
        /// </summary>
        public SetpointPiException(PIServer piServer, string message, int statusCode = 0) : base(piServer, message, statusCode, null)
        {
        }
    }
}
