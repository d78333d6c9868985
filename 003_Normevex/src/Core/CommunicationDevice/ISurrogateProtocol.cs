namespace Normevex.Core.CommunicationDevice {
	/// <summary>
	/// Tagged interface for playback and simulator
	/// </summary>
	public interface ISurrogateProtocol : IProtocol {
		/// <summary>
		/// Replay or simulation speed for surrogate protocols.
		/// </summary>
		int Speed { get; set; }
	}
}
