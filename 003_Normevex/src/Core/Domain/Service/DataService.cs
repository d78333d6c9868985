/*
 * Declares three enums for the service layer: a display order for status components, a kind of
 * validation result, and a rack configuration state. Several members are aliases of others, so an
 * alias shares its target's value and cannot be told apart from it once stored.
 */
using Normevex.Core.Collection;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Events;
using Normevex.Core.Model;
using Normevex.Core.Interfaces;
using Normevex.Core.Client.Helpers;
using Normevex.Core.DataTranslator;
using Normevex.Core.Extensions;
using System.Management;
using Normevex.Core.Service;
using SetpointConnector.Data;
using System.ServiceModel;
using Setpoint.Core.Service;
using Normevex.Core.Client;
using Setpoint.Core.Domain;

namespace Normevex.Core.Domain.Service
{
    /// <summary>
    /// Values are sort keys spaced by ten; DD is declared last, but at 120 it sorts between
    /// SpectralBandCalculator (110) and RecipConfigCollector (200), and Enum.GetValues returns it
    /// in that place.
    /// </summary>
    public enum StatusDisplayOrder
    {
        Initial = 0,
        AF = 10,
        Backfilling = 20,
        XC = 30,
        SpectralBandCreator = 100,
        SpectralBandCalculator = 110,
        RecipConfigCollector = 200,
        RecipScalarCollector = 210,
        DD = 120
    }

    public enum ValidationResultType
    {
        NA = 0,
        Pass = 1,
        Fail = 2,
        Warning = 3,
        /// <summary>
        /// NotApplicable, Success and Failure share 0, 1 and 2 with NA, Pass and Fail, so a switch
        /// cannot label both names of a pair and ToString may print either.
        /// </summary>
        NotApplicable = NA,
        Success = Pass,
        Failure = Fail,
        Info = 4
    }

}
namespace Normevex.Core.Domain.Service
{
    /// <summary>
    /// Values from Created on are distinct powers of two, 1 through 32768, so each sets one bit;
    /// with no Flags attribute, ToString of a combined value prints the number.
    /// </summary>
    public enum RackConfigurationState
    {
        
        Unknown = 0,
        Created = 1,
        Configuring = 2,
        Configured = 4,
        Stopped = 8,
        InError = 16,
        Processing = 32,
        Complete = 64,
        Partial = 128,
        // The states the AF collectors report. Collecting, Online, BackFilling and Running are the
        // data-moving states of the poll loop; OnlineOffline starts a rack that is not collecting
        // as stopped; the error names are InError.
        Online = Configured,
        Collecting = Configured,
        BackFilling = Partial,
        Running = Complete,
        OnlineOffline = Stopped,
        Error = InError,
        CollectorError = InError,
        Removing = 256,
        Suspended = 512,
        Suspending = 1024,
        Unconfigured = 2048,
        Initializing = 4096,
        NotConfigured = 8192,
        ReConfiguring = 16384,
        DestinationConnectionFailed = 32768
    }
}
