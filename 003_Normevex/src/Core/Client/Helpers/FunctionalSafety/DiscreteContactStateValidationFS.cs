namespace Normevex.Core.Client.Helpers.FunctionalSafety
{
	using Normevex.Core.Domain;
	using Normevex.Core.Extensions;
	using Normevex.Core.Interfaces;
	using Normevex.Core.Model;
	
	/// <summary>
	/// Validation class for the discrete contact state
	/// </summary>
	public class DiscreteContactStateValidationFS : BaseValidationFS
	{
		public const string DiscreteContactStateValidation = "ContactStateValidation";
		public const string DiscreteContactStateNotAllowed = "DiscreteContactStateNotAllowed";

		private Contact contact;
		public DiscreteContactStateValidationFS(Contact rec)
		{
			contact = rec;
		}

		/// <summary>
		/// Checks to see if the state of the dicrete contact states are allowed.
		/// To check it, we first need to know if there are any Functional Safety modules so that we know if we care,
		/// then we can check based off the parameters set.
		/// </summary>
		/// <param name="store"></param>
		/// <returns></returns>
		public Advisory CheckContactState(IStore store)
		{
			string message = string.Empty;

			// Check for functional safety modules
			if (CheckForFunctionalSafetyModules() && contact.IsNotNull() && contact.SafeContactMask != Normevex.Core.Domain.DiscreteContactType.ContactNone)
			{
				message = DiscreteContactStateNotAllowed.Translate();
			}

			// The advisory is tagged "ContactMask" so it attaches to that field.
			return new Advisory(contact.Id, "ContactMask", message, DiscreteContactStateValidation, typeof(Contact));
		}
	}
}
