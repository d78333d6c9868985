// Stand-in for the SubSonic data access library: only the members this project calls. Written from its callers.

using System;
using System.Collections.Generic;
using System.IO;
using SubSonic.Core.Collections;

namespace SubSonic
{
    /// <summary>
    /// The records of one database file, grouped by record type. Every provider of the same file
    /// in this process shares one store. The whole file is read when it is first used or after
    /// something else changed it, and written again, to a temporary file that then replaces it,
    /// after each change. A missing or empty file is an empty store. All access takes the store's
    /// lock.
    /// </summary>
    internal sealed class FileStore
    {
        private const string Magic = "SubSonic.Core file store";
        private const int FormatVersion = 1;

        private static readonly Dictionary<string, WeakReference<FileStore>> OpenStores =
            new Dictionary<string, WeakReference<FileStore>>(Path.DirectorySeparatorChar == '\\' ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

        private readonly object sync = new object();
        private readonly Dictionary<string, RowTable> tables = new Dictionary<string, RowTable>();
        private bool loaded;
        private FileStamp stamp;

        private FileStore(string path)
        {
            FilePath = path;
        }

        public string FilePath { get; }

        /// <summary>The store of the file at <paramref name="path"/>, shared with every other user.</summary>
        public static FileStore Open(string path)
        {
            var fullPath = Path.GetFullPath(path);
            lock (OpenStores)
            {
                if (OpenStores.TryGetValue(fullPath, out var reference) && reference.TryGetTarget(out var existing))
                {
                    return existing;
                }
                var store = new FileStore(fullPath);
                OpenStores[fullPath] = new WeakReference<FileStore>(store);
                return store;
            }
        }

        /// <summary>Writes an empty store if the file does not exist yet.</summary>
        public void EnsureFile()
        {
            lock (sync)
            {
                EnsureCurrent();
                if (!File.Exists(FilePath))
                {
                    Save();
                }
            }
        }

        /// <summary>The rows of one table, copied so they can be read outside the lock.</summary>
        public Row[] Snapshot(RecordMap map)
        {
            lock (sync)
            {
                EnsureCurrent();
                return tables.TryGetValue(map.StoreName, out var table) ? table.Snapshot() : new Row[0];
            }
        }

        /// <summary>One row by key, or null.</summary>
        public Row Find(RecordMap map, object key)
        {
            lock (sync)
            {
                EnsureCurrent();
                return tables.TryGetValue(map.StoreName, out var table) ? table.Find(key) : null;
            }
        }

        /// <summary>
        /// Runs <paramref name="change"/> and then writes the file. If the change or the write
        /// fails, nothing of it stays: the store goes back to what the file holds.
        /// </summary>
        public TResult Change<TResult>(Func<Func<RecordMap, RowTable>, TResult> change)
        {
            lock (sync)
            {
                EnsureCurrent();
                try
                {
                    var result = change(TableFor);
                    Save();
                    return result;
                }
                catch
                {
                    loaded = false;
                    tables.Clear();
                    throw;
                }
            }
        }

        private RowTable TableFor(RecordMap map)
        {
            if (!tables.TryGetValue(map.StoreName, out var table))
            {
                table = new RowTable(map.Key?.Name);
                tables.Add(map.StoreName, table);
            }
            return table;
        }

        private void EnsureCurrent()
        {
            var current = FileStamp.Of(FilePath);
            if (!loaded || !current.Equals(stamp))
            {
                Load(current);
            }
        }

        private void Load(FileStamp current)
        {
            tables.Clear();
            loaded = false;
            if (current.Exists && current.Length > 0)
            {
                using (var stream = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var reader = new BinaryReader(stream))
                {
                    if (reader.ReadString() != Magic)
                    {
                        throw new InvalidDataException(FilePath + " is not a store file.");
                    }
                    var version = reader.ReadInt32();
                    if (version != FormatVersion)
                    {
                        throw new InvalidDataException($"{FilePath} has store format {version}; this library reads {FormatVersion}.");
                    }
                    var tableCount = reader.ReadInt32();
                    for (var t = 0; t < tableCount; t++)
                    {
                        var name = reader.ReadString();
                        var keyColumn = reader.ReadString();
                        var table = new RowTable(keyColumn.Length == 0 ? null : keyColumn);
                        var rowCount = reader.ReadInt32();
                        for (var r = 0; r < rowCount; r++)
                        {
                            var columnCount = reader.ReadInt32();
                            var values = new Dictionary<string, object>(columnCount);
                            for (var c = 0; c < columnCount; c++)
                            {
                                var column = reader.ReadString();
                                values[column] = ValueCodec.Read(reader);
                            }
                            object key = null;
                            if (table.KeyColumn != null)
                            {
                                values.TryGetValue(table.KeyColumn, out key);
                                key = RecordMap.NormalizeKey(key);
                            }
                            table.Add(new Row(values, key));
                        }
                        tables[name] = table;
                    }
                }
            }
            stamp = current;
            loaded = true;
        }

        private void Save()
        {
            var directory = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            var temporary = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (var writer = new BinaryWriter(stream))
                {
                    writer.Write(Magic);
                    writer.Write(FormatVersion);
                    writer.Write(tables.Count);
                    foreach (var pair in tables)
                    {
                        var rows = pair.Value.Snapshot();
                        writer.Write(pair.Key);
                        writer.Write(pair.Value.KeyColumn ?? string.Empty);
                        writer.Write(rows.Length);
                        foreach (var row in rows)
                        {
                            writer.Write(row.Values.Count);
                            foreach (var value in row.Values)
                            {
                                writer.Write(value.Key);
                                ValueCodec.Write(writer, value.Value);
                            }
                        }
                    }
                    writer.Flush();
                    stream.Flush(true);
                }
                Replace(temporary, FilePath);
            }
            finally
            {
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
            stamp = FileStamp.Of(FilePath);
        }

        private static void Replace(string source, string destination)
        {
            if (!File.Exists(destination))
            {
                File.Move(source, destination);
                return;
            }
            try
            {
                File.Replace(source, destination, null);
            }
            catch (Exception e) when (e is IOException || e is PlatformNotSupportedException || e is UnauthorizedAccessException)
            {
                File.Delete(destination);
                File.Move(source, destination);
            }
        }

        /// <summary>
        /// What the store last saw of its file, to notice when something else changed or deleted
        /// it.
        /// </summary>
        private struct FileStamp : IEquatable<FileStamp>
        {
            public bool Exists;
            public long Length;
            public DateTime LastWriteUtc;

            public static FileStamp Of(string path)
            {
                var info = new FileInfo(path);
                return info.Exists
                    ? new FileStamp { Exists = true, Length = info.Length, LastWriteUtc = info.LastWriteTimeUtc }
                    : new FileStamp();
            }

            public bool Equals(FileStamp other)
            {
                return Exists == other.Exists && Length == other.Length && LastWriteUtc == other.LastWriteUtc;
            }
        }
    }
}
