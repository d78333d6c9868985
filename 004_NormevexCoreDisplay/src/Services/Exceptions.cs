using System;

namespace Normevex.CoreDisplay.Services
{
    /// <summary>
    ///  Base DataStore Exception.
    /// </summary>
    public class DataStoreExceptions : Exception
    {
        /// <summary>
        /// Creates the exceptions.
        /// </summary>
        public DataStoreExceptions()
        {
        }
    }

    /// <summary>
    /// data store too many data samples exception
    /// </summary>
    public class DataStore_TooManyDataSamplesException : DataStoreExceptions
    {
        /// <summary>
        /// Creates the exception
        /// </summary>
        public DataStore_TooManyDataSamplesException()
        {
        }
    }
}
