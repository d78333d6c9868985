/*
 * Holds a last-collected time and a collection count, starting at zero and at DateTime.MinValue
 * converted to UTC.
 */
using System;

namespace Normevex.CoreDisplay.DataSources
{
    public class CollectionTimeAndCount
    {
        public CollectionTimeAndCount()
        {
            CollectionCount = 0;
            LastCollectedTime = DateTime.MinValue.ToUniversalTime();
        }
        public DateTime LastCollectedTime { get; set; }
        public int CollectionCount { get; set; }
    }
}
