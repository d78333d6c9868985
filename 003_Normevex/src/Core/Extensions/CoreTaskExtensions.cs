namespace Normevex.Core.Extensions
{
    /// <summary>
    /// Process-wide switches for work that normally runs in the background: while set, the plot
    /// controls finish their updates before returning (a report sets UIBlocksToCompletion while it
    /// renders plots into images).
    /// </summary>
    public static class CoreTaskExtensions
    {
        public static bool UIBlocksToCompletion { get; set; }

        public static bool TasksBlockToCompletion { get; set; }
    }
}
