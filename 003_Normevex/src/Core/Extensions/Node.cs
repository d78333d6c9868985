/*
 * Holds a path-addressed item together with its parent.
 */
using System.Collections.Generic;
using System.Linq;

using Normevex.Core.Model;

namespace Normevex.Core.Extensions
{
    public class Node<P, C> 
    {
        internal Node() { }

        public List<string> PathParts
        {
            // Splits FullPath on backslashes on every read, so "a\b" gives ["a", "b"], and a null
            // FullPath throws.
            get { return FullPath.Split(@"\".ToCharArray()).ToList(); }
        }

        public string FullPath;
        public P Parent;
        public C Item;

        public override string ToString()
        {
            return FullPath;
        }
    }
}
