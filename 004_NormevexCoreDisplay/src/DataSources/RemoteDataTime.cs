namespace Normevex.CoreDisplay.DataSources
{
    using System;
    using Normevex.Core.Interfaces;

    /// <summary>
    /// DataTime class used by the remote data source for time snapshots of the data source.
    /// </summary>
    public class RemoteDataTime : IDataTime
    {
        /// <summary>
        /// True Current Time
        /// </summary>
        private DateTime dataTime = DateTime.MinValue;

        /// <summary>
        /// Gets the latest timestamp.
        /// </summary>
        /// <returns> Timstamp of data </returns>
        public DateTime GetTime()
        {
            return this.dataTime;
        }

        /// <summary>
        /// Indicates if the DataTime has been initialized with a valid value.
        /// </summary>
        /// <returns>Boolean indicating if the timestamp has been set.</returns>
        public bool HasTime()
        {
            // DateTime.MinValue marks the unset state, so a timestamp of exactly MinValue is never
            // reported as set.
            return this.dataTime != DateTime.MinValue;
        }

        /// <summary>
        /// Sets the datasource's timestamp.  Assumes the timestamp is in UTC.
        /// </summary>
        /// <param name="timestamp"> The timestamp to compare to. </param>
        public void SetLatestTime(DateTime timestamp)
        {
            // Local kinds are converted and unspecified kinds are taken as UTC so that every
            // comparison below is made in UTC.
            timestamp = timestamp.Kind == DateTimeKind.Unspecified
                ? DateTime.SpecifyKind(timestamp, DateTimeKind.Utc)
                : timestamp.ToUniversalTime();

            // Only a strictly later time replaces the stored one, so the value never moves
            // backwards and repeating the same time changes nothing.
            if (timestamp > this.dataTime)
            {
                this.dataTime = timestamp;
            }
        }
    }
}
