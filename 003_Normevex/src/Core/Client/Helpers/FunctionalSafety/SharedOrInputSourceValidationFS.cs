/*
 * Checks a shared OR input against the shared OR outputs and inputs that use the same group line
 * name association. FSCheckSingleSharedOutput flags the input when outputs from more than one
 * module share the association and an FS module takes part on either side.
 * FSCheckRelatedSharedBlocksSources flags an input on an FS module that is fed by an output on a
 * non-FS module. Module lookups use a probe Module with only Id set.
 */
namespace Normevex.Core.Client.Helpers.FunctionalSafety
{
	using Normevex.Core.Domain;
	using Normevex.Core.Extensions;
	using Normevex.Core.Interfaces;
	using Normevex.Core.Model;
	using System;
	using System.Linq;

	public class SharedOrInputSourceValidationFS : BaseValidationFS
	{
		public const string SourceInputsBetweenNonFSAndFSModulesNotAllowed = "SourceInputsBetweenNonFSAndFSModulesNotAllowed";
		public const string FSOnlySingleSharedOutputAllowed = "FSOnlySingleSharedOutputAllowed";

		private SharedOrInput sharedOrInput;
		public SharedOrInputSourceValidationFS(SharedOrInput sharedOrInput)
		{
			this.sharedOrInput = sharedOrInput;
		}

		/// <summary>
		/// Checks to see if any FS SharedOrInputs have chained items
		/// </summary>
		/// <returns></returns>
		public Advisory FSCheckSingleSharedOutput(IStore store)
		{
			string message = string.Empty;
			// DistinctBy on ParentId makes several outputs on one module count once, so the count
			// below is a number of modules.
			var sharedOrOutputs = store.All(new SharedOrOutput()).Where(s => s.GroupLineNameAssociationId == sharedOrInput.GroupLineNameAssociationId).DistinctBy(s => s.ParentId);
			var sharedOrInputs = store.All(new SharedOrInput()).Where(s => s.GroupLineNameAssociationId == sharedOrInput.GroupLineNameAssociationId).DistinctBy(s => s.ParentId);

			// With a single output module or none, no message is possible. For example, outputs on
			// non-FS M1 and FS M2 give a count of 2, and M2 then sets the message.
			if (sharedOrOutputs.Count() > 1)
			{
				foreach (var item in sharedOrOutputs)
				{
					var sharedOrOutputModule = store.Single(new Module() { Id = item.ParentId });
					if (sharedOrOutputModule.IsNotNull() && ConfigurationRetrieve.IsFunctionalSafetyModule(sharedOrOutputModule.TypeId))
					{
						message = FSOnlySingleSharedOutputAllowed.Translate();
						break;
					}
				}

				// Input modules are examined only when no output module was FS.
				if (message == string.Empty)
				{
					foreach (var item in sharedOrInputs)
					{
						var sharedOrInputModule = store.Single(new Module() { Id = item.ParentId });
						if (sharedOrInputModule.IsNotNull() && ConfigurationRetrieve.IsFunctionalSafetyModule(sharedOrInputModule.TypeId))
						{
							message = FSOnlySingleSharedOutputAllowed.Translate();
							break;
						}
					}
				}
			}

			return new Advisory(sharedOrInput.Id, "SharedOrInput", message, FSOnlySingleSharedOutputAllowed, typeof(SharedOrInput));
		}

		public Advisory FSCheckRelatedSharedBlocksSources(IStore store)
		{
			string message = string.Empty;

			var sharedOrOutputList = store.All(new SharedOrOutput()).Where(s => s.GroupLineNameAssociationId == sharedOrInput.GroupLineNameAssociationId);

			if (sharedOrOutputList.Any())
			{
				var sharedOrInputModule = store.Single(new Module() { Id = sharedOrInput.ParentId });

				if (sharedOrInputModule.IsNotNull())
				{
					foreach (var item in sharedOrOutputList)
					{
						var sharedOrOutputModule = store.Single(new Module() { Id = item.ParentId });

						// Only a non-FS output feeding an FS input is flagged. An FS output
						// feeding a non-FS input passes.
						if (sharedOrOutputModule.IsNotNull() && !ConfigurationRetrieve.IsFunctionalSafetyModule(sharedOrOutputModule.TypeId))
						{
							if (ConfigurationRetrieve.IsFunctionalSafetyModule(sharedOrInputModule.TypeId))
							{
								message = SourceInputsBetweenNonFSAndFSModulesNotAllowed.Translate();
								break;
							}
						}
					}
				}
			}

			return new Advisory(sharedOrInput.Id, "SharedOrInput", message, SourceInputsBetweenNonFSAndFSModulesNotAllowed, typeof(SharedOrInput));
		}
	}
}
