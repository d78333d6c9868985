/*
 * Declares a client service that starts and stops playback and skips by a playback interval.
 */
using Normevex.Core.Interfaces;

namespace Normevex.CoreDisplay.Interfaces
{
    public interface IPlaybackService : IClientService
    {
        void StartPlayback();
        void Skip(PlaybackIntervals interval);
        void StopPlayback();
    }
}
