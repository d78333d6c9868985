/*
 * Holds a file name, the start and end times of its data, and a CreateNew flag that both
 * constructors leave false.
 */
using System;

namespace Normevex.Core.Service
{
    public class LastFileMetadata
    {
        /// <summary>
        /// Start at DateTime.MaxValue and end at DateTime.MinValue make an inverted range, with
        /// start after end, until real times are set.
        /// </summary>
        public LastFileMetadata()
            : this(string.Empty, DateTime.MaxValue, DateTime.MinValue)
        {
        }

        public LastFileMetadata(string fileName, DateTime dataStartTime, DateTime dataEndTime)
        {
            FileName = fileName;
            DataStartTime = dataStartTime;
            DataEndTime = dataEndTime;
            CreateNew = false;
        }

        public string FileName { get; set; }
        public DateTime DataStartTime { get; set; }
        public DateTime DataEndTime { get; set; }
        public bool CreateNew { get; set; }
    }
}
