/*
 * Values start at 1, so a zero default-initialized value matches no member.
 */
using Normevex.Core.Model;
using Normevex.Core.Extensions;



namespace Normevex.Core.CommunicationDevice
{
    public enum WaveformSyncType
    {
        Asynchronous = 1,
        Synchronous = 2,
    }
}
