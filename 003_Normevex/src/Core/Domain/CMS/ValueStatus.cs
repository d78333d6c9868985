namespace Normevex.Core.Domain.CMS
{
    /// <summary>
    /// DataSample.Status values for samples that are not read from a measurement.
    /// </summary>
    public static class ValueStatus
    {
        /// <summary>
        /// A value that is there but not to be trusted as measured, such as one worked out at a
        /// cursor position: Valid with NotOK set.
        /// </summary>
        public const uint Suspect = (uint)(DataStatus.Valid | DataStatus.NotOK);
    }
}
