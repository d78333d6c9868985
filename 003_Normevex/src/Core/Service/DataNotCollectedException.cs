using System;

namespace Normevex.Core.Service
{
    /// <summary>
    /// Raised when no data time is known yet because nothing has been collected.
    /// </summary>
    [Serializable]
    public class DataNotCollectedException : Exception
    {
        public DataNotCollectedException() : base("Data Not Collected")
        {
        }
    }
}
