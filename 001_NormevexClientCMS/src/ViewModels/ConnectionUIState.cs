/*
 * Names a connection's source kinds and its disconnected or connecting states.
 */
using System.Security;

namespace Normevex.Client.CMS.ViewModels
{
    public enum ConnectionUIState
    {
        PISystem,
        Remote,
        File,
        Disconnected,
        Connecting
    }
}
