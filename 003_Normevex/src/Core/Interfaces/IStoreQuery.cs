/*
 * Reads records from a store: each typed read takes a record of the wanted type T, covering
 * Single, All, a cloned All and an uncached All. It also offers Descriptor-based subsets,
 * conversion between a record and a string path, branch retrieval and a named callback trigger.
 */
using Normevex.Core.Model;
using System.Collections.Generic;

namespace Normevex.Core.Interfaces
{
    public interface IStoreQuery
    {
        T Single<T>(T record) where T : Record;
        IEnumerable<T> All<T>(T record) where T : Record;
        IEnumerable<T> AllCloned<T>(T record) where T : Record;
        IEnumerable<T> All_NoCache<T>(T record) where T : Record;
        IEnumerable<T> GetSome<T>(Descriptor descriptor) where T : Record;
        /// <summary>
        /// The optional format function maps a Record to a string and defaults to null.
        /// </summary>
        string GetPath(Record record, System.Func<Record, string> format = null);
        Record GetRecord(Record record, string path);
        IEnumerable<Record> RetrieveBranch(Record record);

        void RaiseCallback(string callback);
    }
}
