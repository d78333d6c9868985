/*
 * Exposes through a read-only flag whether the connector window was canceled.
 */
namespace Normevex.Core.Interfaces
{
    public interface IRemoteConnectorWindow
    {
        bool Canceled { get; }
    }
}
