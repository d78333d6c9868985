/*
 * Playback speeds as multiples: zero pauses, one is the default, and four and sixteen are faster.
 */
namespace Normevex.CoreDisplay.Interfaces
{
    public enum PlaybackIntervals
    {
        PausedPlayback = 0,
        DefaultPlayback = 1,
        FastPlayback = 4,
        FastFastPlayback = 16
    }
}
