namespace Normevex.Core.Client
{
    public static class DiagnosticHelpers
    {
        /// <summary>
        /// Where a diagnostic value set through Diagnostics.Set is to be sent.
        /// </summary>
        public enum SENDMETHOD
        {
            /// <summary>To every target.</summary>
            ALL,

            /// <summary>To the front panel only.</summary>
            FRONTPANEL_ONLY,

            /// <summary>With the hourly diagnostics.</summary>
            Hourly
        }
    }
}
