namespace Normevex.Core.Client.Helpers.FunctionalSafety
{
	using Normevex.Core.Domain;
	using Normevex.Core.Extensions;
	using Normevex.Core.Interfaces;
	using Normevex.Core.Model;

	/// <summary>
	/// Validation class for the relay energized state
	/// </summary>
	public class RelayEnergizedStateValidationFS : BaseValidationFS
	{
		public const string RelayEnergizedStateValidation = "RelayEnergizedStateValidation";
		/// <summary>
		/// The constant name says Deenergized but the translation key is
		/// "EnergizedRelaysNotAllowed"; keep the key to match the string table.
		/// </summary>
		public const string DeenergizedRelaysNotAllowed = "EnergizedRelaysNotAllowed";

		private Relay relay;
		public RelayEnergizedStateValidationFS(Relay rec)
		{
			relay = rec;
		}

		/// <summary>
		/// Check that we do not have a normally deenergized relay on a FS module
		/// </summary>
		/// <param name="store"></param>
		/// <returns></returns>
		public Advisory CheckRelayEnergizedState(IStore store)
		{
			string message = string.Empty;

			// Check for FS Relays
			if (relay.IsNotNull() && IsRelayOnFunctionalSafetyModule(relay) && relay.EnergizedState == EnergizedState.NormallyDeenergized)
			{
				message = DeenergizedRelaysNotAllowed.Translate();
			}

			return new Advisory(relay.Id, "Relay", message, RelayEnergizedStateValidation, typeof(Relay));
		}

		/// <summary>
		/// Check to see if the parent module of the relay is a functional safety module.
		/// </summary>
		/// <returns></returns>
		public bool IsRelayOnFunctionalSafetyModule(Relay relayRec)
		{
			bool is_fs_module = false;

			if (relayRec.IsNotNull())
			{
				var parent = relayRec.GetParent();
				// A parent that is not a Module casts to null and counts as non-FS.
				if (parent.IsNotNull() && IsFunctionalSafetyModule(parent as Module))
				{
					is_fs_module = true;
				}
			}

			return is_fs_module;
		}
	}
}
