/*
 * Fills in the service element's status reference, version, IP addresses and run-as account, each
 * gated by version number. At version 1 or later, when associated information is present, it
 * rewrites the ServiceStatus data reference to point at a PI tag on the first listed host. Version
 * 12 adds the assembly version. Version 19 adds the local IPv4 addresses and the current Windows
 * account, creating those two attributes if they are absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using Normevex.CoreDisplay.Services;
using OSIsoft.AF;
using OSIsoft.AF.Asset;
using OSIsoft.AF.PI;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.CoreDisplay.Adapter.AF
{
    public class AFNodeService : AFNode
    {
        public override IList<AFValue> Validate(AFElement element, Record record, string configuredName, IList<Record> configRecords, IList<AFElement> associatedElements, PropertyMap propertyMap, AFDatabase database,
                                                int version, IList<string> associatedInformation, IDictionary<Guid, AFElement> elementMap, IDictionary<string, object> extendedProperties, IDictionary<Guid, IDictionary<SetpointTagType, PIPoint>> piTagMap)
        {
            IList<AFValue> afValues = new List<AFValue>();
            afValues.Append(base.Validate(element, record, configuredName, configRecords, associatedElements, propertyMap, database, version, associatedInformation, elementMap, extendedProperties, piTagMap));

            string pathServiceStatus = propertyMap.GetMappedPath("ServiceStatus");
            string pathVersion = propertyMap.GetMappedPath("Version");
            string pathIPAddress = propertyMap.GetMappedPath("IPAddress");
            string pathRunAsAccount = propertyMap.GetMappedPath("RunAsAccount");

            // Modify attribute config string
            if (1 <= version && associatedInformation.Any())
            {
                // The first associated-information entry is used as the host name in the status
                // tag path.
                var configString = associatedInformation[0];

                // piTagMap must hold an entry under Guid.Empty with a Level tag, or this log line
                // throws KeyNotFoundException before the reference is changed.
                ServiceAdapterLogger.ServiceLog("AFHierarchyBuilder", "CreateServiceElement", LogAt.Info, $"Status ConfigString: {piTagMap[Guid.Empty][SetpointTagType.Level].Name}");

                // Changes the data reference configuration directly instead of returning a value.
                // The ServiceStatus attribute and its data reference must already exist, because
                // nothing here creates them.
                element.Attributes[pathServiceStatus].DataReference.ConfigString = GetConfigString(configString, piTagMap[Guid.Empty][SetpointTagType.Level].Name);
            }

            if (12 <= version)
            {
                // GetType() returns the runtime type, so a subclass defined in another assembly
                // would report that assembly's version.
                string assemblyVersion = this.GetType().Assembly.GetName().Version.ToString();
                afValues.Add(new AFValue { Value = assemblyVersion, Attribute = element.Attributes[pathVersion] });
            }

            if (19 <= version)
            {
                // Add the attribute for the IP
                if (!element.Attributes.Contains(pathIPAddress))
                {
                    element.Attributes.Add(pathIPAddress);
                }
                afValues.Add(new AFValue { Value = CoreConfigurationHelper.GetAllLocalIPv4(), Attribute = element.Attributes[pathIPAddress] });

                // Add the attribute for the run as account
                if (!element.Attributes.Contains(pathRunAsAccount))
                {
                    element.Attributes.Add(pathRunAsAccount);
                }
                afValues.Add(new AFValue { Value = WindowsIdentity.GetCurrent().Name, Attribute = element.Attributes[pathRunAsAccount] });
                
            }

            return afValues;
        }

        private string GetConfigString(string hostName, string tag)
        {
            // Verbatim interpolation keeps the backslashes literal: host HOST and tag TAG give
            // \\HOST\TAG.
            return $@"\\{hostName}\{tag}";
        }
    }
}
