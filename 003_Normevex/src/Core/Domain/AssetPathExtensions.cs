using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Normevex.Core.Domain;
using Normevex.Core.Model;

namespace Normevex.Core.Extensions
{
    /// <summary>
    /// Resolves the %Name% tokens of a channel's asset path.
    /// </summary>
    public static class AssetPathExtensions
    {
        private static readonly Regex Token = new Regex("%([A-Za-z_][A-Za-z0-9_]*)%");

        /// <summary>
        /// Each %Name% token takes the value of the channel's property Name, else of its module's
        /// (found in <paramref name="records"/>). A token that neither holds stays as it is.
        /// </summary>
        public static string ResolvePath(this string path, IList<Record> records, Channel channel = null)
        {
            if (string.IsNullOrEmpty(path) || channel == null)
            {
                return path;
            }
            var module = records?.OfType<Module>().FirstOrDefault(m => m.Id == channel.ModuleId);
            return Token.Replace(path, match => TokenValue(channel, match.Groups[1].Value) ?? TokenValue(module, match.Groups[1].Value) ?? match.Value);
        }

        private static string TokenValue(Record record, string name)
        {
            var property = record?.GetType().GetProperty(name);
            return property?.GetValue(record)?.ToString();
        }
    }
}
