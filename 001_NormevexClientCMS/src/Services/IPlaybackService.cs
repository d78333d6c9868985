/*
 * Declares playback start, stop and skip by a PlaybackIntervals value, whose members carry
 * explicit numbers 0, 1, 4 and 16.
 */
using Normevex.Core.Interfaces;

namespace Normevex.Client.CMS.Services
{
    public enum PlaybackIntervals
    {
        PausedPlayback = 0,
        DefaultPlayback = 1,
        FastPlayback = 4,
        FastFastPlayback = 16
    }
    public interface IPlaybackService : IClientService
    {
        void StartPlayback();
        void Skip(PlaybackIntervals interval);
        void StopPlayback();
    }
}
