/*
 * Declares an exception type, marked serializable, that adds nothing to the base Exception.
 */
using System;

namespace Normevex.CoreDisplay.Services
{
    [Serializable]
    public class AFData_TooManyDataSamplesException : Exception
    {
        public AFData_TooManyDataSamplesException() : base() { }
    }
}
