/*
 * Lists module types from the template store as name and Id pairs for a choice list.
 */
namespace Normevex.Core.Domain
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Normevex.Core.Client.Helpers;
    using Normevex.Core.Collection;
    using Normevex.Core.Extensions;
    using Normevex.Core.Interfaces;
    using Normevex.Core.Model.Meta;

    public class ModuleTypeIdOptions : IOption
    {
        /// <summary>
        /// The map is static, so each new instance rebuilds it for every instance; a duplicate Id
        /// makes Add throw.
        /// </summary>
        private static IDictionary<Guid, string> moduleTypeIdMap;

        public ModuleTypeIdOptions()
        {
            moduleTypeIdMap = new Dictionary<Guid, string>();
            var moduleTypes = All.AllStores[Stores.Templates].All(new ModuleType());
            foreach (var moduleType in moduleTypes)
            {
                moduleTypeIdMap.Add(moduleType.Id, moduleType.Name);
            }
        }

        public List<Tuple<string, object>> GetOptions()
        {
            // Each pair holds the name as text and the Guid boxed as the value.
            return moduleTypeIdMap.Select(type_id => Tuple.Create(type_id.Value, (object)type_id.Key)).ToList();
        }
    }
}
