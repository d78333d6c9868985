/*
 * Holds three record lists that template strategies fill and return: new roots, existing roots and
 * new records. Each list starts empty.
 */
using System.Collections.Generic;
using Normevex.Core.Model;

namespace Normevex.Core.Interfaces
{
    public class TemplateResult
    {
        public List<Record> NewRoots = new List<Record>();
        public List<Record> ExistingRoots = new List<Record>();
        public List<Record> NewRecords = new List<Record>();
    }
}
