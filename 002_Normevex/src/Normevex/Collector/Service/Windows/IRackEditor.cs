/*
 * Contract that tells a caller whether the rack editor closed through OK.
 */
namespace Normevex.Collector.Service.Windows
{
	public interface IRackEditor
	{
		bool OKed { get; }
	}
}
