namespace Normevex.Core.Domain
{
	/// <summary>
	/// Identification for type of display unit system being used
	/// </summary>
	public enum UnitSystem {
		/// <summary>
		/// Use English Units
		/// </summary>
		English=0x00,
		/// <summary>
		/// Use SI Units
		/// </summary>
		SI=0x01
	}
}
