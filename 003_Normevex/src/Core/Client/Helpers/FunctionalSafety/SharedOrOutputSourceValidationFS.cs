/*
 * Produces functional-safety advisories for the one SharedOrOutput given at construction. It asks
 * the store for every shared output and shared input with the same GroupLineNameAssociationId,
 * then looks up the Module that owns each one. Both checks return an Advisory against the held
 * item's Id. Its message is empty when the rule passes and the translated rule text when it fails,
 * and it carries the rule's key. The checks share no state beyond the held item, so they can run
 * in any order.
 */
using Normevex.Core.Domain;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using System;
using System.Linq;

namespace Normevex.Core.Client.Helpers.FunctionalSafety
{
    public class SharedOrOutputSourceValidationFS : BaseValidationFS
    {
        private SharedOrOutput sharedOrOutput;

        public const string FSOnlySingleSharedOutputAllowed = "FSOnlySingleSharedOutputAllowed";
        public const string SourceInputsBetweenNonFSAndFSModulesNotAllowed = "SourceInputsBetweenNonFSAndFSModulesNotAllowed";

        public SharedOrOutputSourceValidationFS(SharedOrOutput sharedOrOutput)
        {
            this.sharedOrOutput = sharedOrOutput;
        }

        public Advisory FSCheckOnlySingleSharedOutputAllowed(IStore store)
        {
            string rtn = string.Empty;
            // DistinctBy on ParentId counts owning modules, not items, so two outputs on the same
            // module count as one.
            var sharedOrOutputs = store.All(new SharedOrOutput()).Where(s=>s.GroupLineNameAssociationId == sharedOrOutput.GroupLineNameAssociationId).DistinctBy(s=>s.ParentId);
            var sharedOrInputs = store.All(new SharedOrInput()).Where(s => s.GroupLineNameAssociationId == sharedOrOutput.GroupLineNameAssociationId).DistinctBy(s=>s.ParentId);

            // The rule only applies when more than one module shares the output group; with a
            // single owning module both loops are skipped and the advisory stays empty.
            if(sharedOrOutputs.Count() > 1)
            {
                foreach (SharedOrOutput o in sharedOrOutputs)
                {
                    var module = store.Single(new Module() { Id = o.ParentId });

                    if (module.IsNotNull() && ConfigurationRetrieve.IsFunctionalSafetyModule(module.TypeId))
                    {
                        rtn = FSOnlySingleSharedOutputAllowed.Translate();
                        break;
                    }
                }

                // Shared inputs in the group are looked at only when no owning output module was
                // found to be functional safety.
                if (rtn == string.Empty)
                {
                    foreach (SharedOrInput input in sharedOrInputs)
                    {
                        var module = store.Single(new Module() { Id = input.ParentId});

                        if (module.IsNotNull() && IsFunctionalSafetyModule(module))
                        {
                            rtn = FSOnlySingleSharedOutputAllowed.Translate();
                            break;
                        }
                    }
                }
            }

            return new Advisory(sharedOrOutput.Id, "SharedOrOutput", rtn, FSOnlySingleSharedOutputAllowed, typeof(SharedOrOutput));
        }

        public Advisory FSCheckRelatedSharedInputBlocksSources(IStore store)
        {
            string rtn = string.Empty;
            var sharedOrInputs = store.All(new SharedOrInput()).Where(s => s.GroupLineNameAssociationId == sharedOrOutput.GroupLineNameAssociationId);

            if(sharedOrInputs.Any())
            {
                var module = store.Single(new Module() { Id = sharedOrOutput.ParentId});

                if(module.IsNotNull())
                {
                    foreach(SharedOrInput sharedInput in sharedOrInputs)
                    {
                        var sharedInputModule = store.Single(new Module() { Id = sharedInput.ParentId });

                        // Fails only for a functional-safety input module fed from a
                        // non-functional-safety source module; the reverse pairing passes. If the
                        // source module is not found, no input is examined and the advisory stays
                        // empty.
                        if(sharedInputModule.IsNotNull() && IsFunctionalSafetyModule(sharedInputModule) && !IsFunctionalSafetyModule(module))
                        {
                            rtn = SourceInputsBetweenNonFSAndFSModulesNotAllowed.Translate();
                            break;
                        }
                    }
                }
            }

            return new Advisory(sharedOrOutput.Id, "SharedOrOutput", rtn, SourceInputsBetweenNonFSAndFSModulesNotAllowed, typeof(SharedOrOutput));
        }
    }
}
