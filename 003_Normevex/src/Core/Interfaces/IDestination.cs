/*
 * A client service that carries a settable adapter database destination.
 */
using Normevex.Core.Domain.CMS;

namespace Normevex.Core.Interfaces
{
	public interface IDestination : IClientService
	{
		AdapterDatabase Destination { get; set; }
	}
}
