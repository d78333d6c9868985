namespace Normevex.CoreDisplay.ViewModels.Trial
{
    /// <summary>
    /// What is the current state of this app
    /// </summary>
    public enum TrialState
    {
        /// <summary>
        /// Never run (or a new version): the trial has not begun yet
        /// </summary>
        NotStarted,

        /// <summary>
        /// No trial period is granted
        /// </summary>
        NoTrialAvailable,

        /// <summary>
        /// First time application start
        /// </summary>
        TrialFirstRun,

        /// <summary>
        /// Currently Trial
        /// </summary>
        Trial,

        /// <summary>
        /// Past Expired
        /// </summary>
        Expired
    }
}
