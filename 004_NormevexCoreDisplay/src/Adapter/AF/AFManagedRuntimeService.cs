using System;
using System.Configuration;
using System.Runtime.Serialization;
using Normevex.Core;

namespace Normevex.CoreDisplay.Adapter.AF
{
    /// <summary>
    /// The detail a service of the rack system sends back with a FaultException.
    /// </summary>
    [DataContract]
    public class SetpointFaultDataContract
    {
        [DataMember]
        public string Message { get; set; }
    }

    /// <summary>
    /// The session the AF manager runs in: this process's user.
    /// </summary>
    public class ClientContext
    {
        public string SessionToken { get; private set; }

        public static ClientContext Locate()
        {
            return new ClientContext { SessionToken = Environment.UserDomainName + "\\" + Environment.UserName };
        }
    }

    /// <summary>
    /// The tenant's database and enclave names, read from the program's settings
    /// (TenantDatabaseName, EnclaveName); empty when not set.
    /// </summary>
    public static class SetpointTenantConnectionService
    {
        public static string GetTenantDatabaseName()
        {
            return ConfigurationManager.AppSettings["TenantDatabaseName"] ?? string.Empty;
        }

        public static string GetEnclaveName()
        {
            return ConfigurationManager.AppSettings["EnclaveName"] ?? string.Empty;
        }
    }

    /// <summary>
    /// Records the faults the AF work gets back from the services, with where they happened.
    /// </summary>
    public class AFManagedRuntimeService
    {
        public static AFManagedRuntimeService Instance { get; } = new AFManagedRuntimeService();

        public void LogFault(string sessionToken, SetpointFaultDataContract fault, string tenantDatabaseName, string enclaveName, string afServerName)
        {
            Log.AtError($"Service fault: {fault?.Message} (session {sessionToken}, database {tenantDatabaseName}, enclave {enclaveName}, AF server {afServerName})");
        }
    }

    public partial class SetpointPiAFManager
    {
        /// <summary>
        /// The AF server the manager works on.
        /// </summary>
        public string AFServerName => TestDatabase?.PISystem?.Name;

        private SetpointPiAFManager GetEnclaveManager()
        {
            return this;
        }
    }
}
