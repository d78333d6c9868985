/*
 * Exception that carries the name of a rack and a free-text detail as settable properties,
 * separate from the base message.
 */
using System;

namespace Normevex.CoreDisplay.Adapter
{
    public class InvalidRackConfigurationException : Exception
    {
        /// <summary>
        /// Chains to the two-argument constructor with empty strings, so both properties start
        /// non-null.
        /// </summary>
        public InvalidRackConfigurationException() : this(string.Empty, string.Empty)
        {
        }

        /// <summary>
        /// Neither argument goes to the base Exception, so Message keeps its default text.
        /// </summary>
        public InvalidRackConfigurationException(string rackName, string info)
        {
            this.RackName = rackName;
            this.Info = info;
        }

        public string RackName { get; set; }

        public string Info { get; set; }
    }
}
