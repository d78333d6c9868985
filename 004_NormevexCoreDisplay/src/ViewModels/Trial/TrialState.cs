namespace Normevex.CoreDisplay.ViewModels.Trial
{
    /// <summary>
    /// What is the current state of this app
    /// </summary>
    public enum TrialState
    {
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
