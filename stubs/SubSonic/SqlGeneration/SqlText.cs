// Stand-in for the SubSonic data access library: only the members this project calls. Written from its callers.

using System;
using System.Globalization;
using System.Linq;
using SubSonic.Core.Collections;

namespace SubSonic.SqlGeneration
{
    /// <summary>
    /// SQL text for the statements the store runs, with the values written in, for logs.
    /// </summary>
    internal static class SqlText
    {
        public static string Insert(RecordMap map, Row row)
        {
            var columns = string.Join(", ", row.Values.Keys.Select(c => "[" + c + "]"));
            var values = string.Join(", ", row.Values.Values.Select(Literal));
            return $"INSERT INTO [{map.TableName}] ({columns}) VALUES ({values})";
        }

        public static string Update(RecordMap map, Row row)
        {
            var sets = string.Join(", ", row.Values.Where(v => v.Key != map.Key.Name).Select(v => $"[{v.Key}] = {Literal(v.Value)}"));
            return $"UPDATE [{map.TableName}] SET {sets} WHERE [{map.Key.Name}] = {Literal(row.Key)}";
        }

        public static string Delete(RecordMap map, object key)
        {
            return $"DELETE FROM [{map.TableName}] WHERE [{map.Key.Name}] = {Literal(key)}";
        }

        private static string Literal(object value)
        {
            switch (value)
            {
                case null:
                    return "NULL";
                case string text:
                    return "'" + text.Replace("'", "''") + "'";
                case bool flag:
                    return flag ? "1" : "0";
                case Guid guid:
                    return "'" + guid + "'";
                case DateTime time:
                    return "'" + time.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + "'";
                case byte[] bytes:
                    return "X'" + BitConverter.ToString(bytes).Replace("-", string.Empty) + "'";
                case object[] items:
                    return "'" + string.Join(";", items.Select(i => Convert.ToString(i, CultureInfo.InvariantCulture))).Replace("'", "''") + "'";
                case IFormattable formattable:
                    return formattable.ToString(null, CultureInfo.InvariantCulture);
                default:
                    return "'" + value.ToString().Replace("'", "''") + "'";
            }
        }
    }
}
