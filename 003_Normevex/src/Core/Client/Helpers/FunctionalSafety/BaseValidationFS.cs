namespace Normevex.Core.Client.Helpers.FunctionalSafety
{
	using Normevex.Core.Domain;
	using Normevex.Core.Extensions;
	using Normevex.Core.Interfaces;
	using Normevex.Core.Model;
	using System.Linq;

	/// <summary>
	/// Shared helpers for the functional safety validations.
	/// </summary>
	public class BaseValidationFS
	{
		public BaseValidationFS()
		{
		}

		/// <summary>
		/// Goes through all the modules and checks to see if any of them are functional safety related.
		/// </summary>
		/// <returns></returns>
		public bool CheckForFunctionalSafetyModules()
		{
			var contains_fs_module = false;
			// Always scans the Edit store, regardless of which store a derived check received.
			var mods = All.AllStores[Stores.Edit].All(new Normevex.Core.Domain.Module());

			foreach (var mod in mods)
			{
				// Stops at the first FS module; an empty store returns false.
				contains_fs_module = IsFunctionalSafetyModule(mod);
				if (contains_fs_module) break;
			}

			return contains_fs_module;
		}

		/// <summary>
		/// Will check to see if the module passed in is a Functional Safety module
		/// </summary>
		/// <param name="module"></param>
		/// <returns></returns>
		public bool IsFunctionalSafetyModule(Module module)
		{
			bool is_fs_module = false;
			
			// A null module counts as not functional safety, so callers may pass a failed "as
			// Module" cast.
			if (module.IsNotNull())
			{
				if (module.TypeId == ConfigurationRetrieve.UMM_FUNCTIONAL_SAFETY_TYPE_ID || module.TypeId == ConfigurationRetrieve.TMM_FUNCTIONAL_SAFETY_TYPE_ID)
				{
					is_fs_module = true;
				}
			}

			return is_fs_module;
		}
	}
}
