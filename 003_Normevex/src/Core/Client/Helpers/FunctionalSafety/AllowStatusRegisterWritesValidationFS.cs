namespace Normevex.Core.Client.Helpers.FunctionalSafety
{
	using Normevex.Core.Domain;
	using Normevex.Core.Extensions;
	using Normevex.Core.Interfaces;
	using Normevex.Core.Model;
	
	/// <summary>
	/// Validation class for the system record property "AllowStatusRegisterWrites"
	/// </summary>
	public class AllowStatusRegisterWritesValidationFS : BaseValidationFS
	{
		public const string AllowStatusRegisterWritesValidation = "AllowStatusRegisterWritesValidation";
		public const string StatusRegisterWritesNotAllowed = "StatusRegisterWritesNotAllowed";

		private SystemRecord systemRecord;
		public AllowStatusRegisterWritesValidationFS(SystemRecord rec)
		{
			systemRecord = rec;
		}

		/// <summary>
		/// Checks to see if the AllowStatusRegisterWrites is allowed
		/// To check it, we first need to know if there are any Functional Safety modules so that we know if we care,
		/// then we can check based off the parameters set.
		/// </summary>
		/// <param name="store"></param>
		/// <returns></returns>
		public Advisory CheckStatusRegisterWritesOption(IStore store)
		{
			string message = string.Empty;

			// Check for functional safety modules
			if (CheckForFunctionalSafetyModules() && systemRecord.IsNotNull() && systemRecord.AllowStatusRegisterWrites)
			{
				message = StatusRegisterWritesNotAllowed.Translate();
			}

			// The advisory is typed as Module and tagged "Module", though it refers to the system
			// record Id.
			return new Advisory(systemRecord.Id, "Module", message, AllowStatusRegisterWritesValidation, typeof(Module));
		}
	}
}
