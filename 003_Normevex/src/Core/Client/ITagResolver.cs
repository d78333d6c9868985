/*
 * Resolves tags for a named rack, either from a record or from measurement, channel and module
 * details as a string pair.
 */
using System;
using Normevex.Core.Domain;
using Normevex.Core.Model;

namespace Normevex.Core.Client
{
    public interface ITagResolver
    {
        string GetTag(string rackName, Record record);
        Tuple<string, string> GetTag(string rackName, Measurement meas, string measType, Channel chan, Module mod, string instrumentTagIndicator);
    }
}
