/*
 * Contract for a validation window whose OK result callers can both read and set.
 */
namespace Normevex.Collector.Service.Windows
{
	public interface IValidationWindow
	{
		bool OKed { get; set; }
	}
}
