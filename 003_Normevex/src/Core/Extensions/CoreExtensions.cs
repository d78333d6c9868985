/*
 * Collects general-purpose extension methods used across the client core: record serialization to
 * and from protobuf streams, list and dictionary helpers, numeric conversion and rounding,
 * reflection-based property access, WPF tree searches, retry loops and exception logging. Record
 * streams go through RecordSet: the generic ToStream writes one serialized RecordSet and ToObjects
 * reads it back, while ToObjectsWithLength expects a Base128 length prefix before the set. The one
 * piece of shared state is the static Random used by the GetRandomItem overloads that take no
 * Random. The waveform helpers form one path: SetWaveformStatus asks GetWaveformStatus for the
 * status changes of the matching fast trend measurement, then stamps them onto the waveform points
 * in time order.
 */
using ICSharpCode.SharpZipLib.Zip;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using ProtoBuf;
using SubSonic.Core.Collections;
using SubSonic.Extensions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.ServiceModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Normevex.Core.Extensions
{
    public static class CoreExtensions
    {
        /// <summary>
        /// Seeded once from the clock ticks, truncated to int, and shared by every GetRandomItem
        /// call that is given no Random of its own.
        /// </summary>
        private static readonly Random Rand = new Random((int)DateTime.UtcNow.Ticks);

        /// <summary>
        /// Every record of type T in the store.
        /// </summary>
        public static IEnumerable<T> All<T>(this IStoreQuery store) where T : Record, new() => store.All(new T());

        /// <summary>
        /// Forwards to Record's static writer; where the returned stream is positioned is up to
        /// Record.ToStream.
        /// </summary>
        public static Stream ToStream(this IEnumerable<Record> records) => Record.ToStream(records);

        public static void ToStream(this IEnumerable<Record> records, Stream destination) => Record.ToStream(records, destination);

        /// <summary>
        /// Gives the insertion index that keeps a collection sorted ascending by the key from
        /// search: the first index whose key is greater than the item's, so equal keys go after
        /// existing ones. Returns Count when no key is greater and -1 when the collection is null.
        /// With keys "a","c","e" and item key "c", the comparisons give &gt;0, 0, &lt;0, so the
        /// result is 2. search(item) runs before the null check.
        /// </summary>
        public static int Search<T>(this ObservableCollection<T> that, Func<T, string> search, T item) {
            string target = search(item);
            if (that == null)
                return -1;

            for (int i = 0; i < that.Count; i++)
            {
                if (target.CompareTo(search(that[i])) < 0) {
                    return i;
                }
            }
            return that.Count;
        }

        public static TOutput Coalesce<TInput, TOutput>(this TInput me, Func<TInput, TOutput> func, TOutput defaultValue = default(TOutput))
        {
            // func runs only when IsNotNull holds for me; otherwise defaultValue comes back
            // without calling func.
            return me.IsNotNull() ? func(me) : defaultValue;
        }

        public static bool IsEven(this int val)
        {
            // Only the remainder is used; for negative odd values it is -1, which still counts as
            // odd, and -4 gives 0, so it counts as even.
            Math.DivRem(val, 2, out int result);
            return result == 0;
        }

        public static float RandomFloatToScale(this Random rand, double maximum) {
            // NextDouble is in [0,1); shifting by 0.5 and scaling by 2 * maximum spreads it over
            // [-maximum, maximum).
            var uni = (float)((rand.NextDouble() - 0.5) * 2 * maximum);
            // The magnitude is returned, and values below 1 get 1 added, so the result is never
            // below 1: 0.3 becomes 1.3 and -2.5 becomes 2.5.
            return Math.Abs(uni) >= 1 ? Math.Abs(uni) : Math.Abs(uni) + 1;
        }

        public static void Print(this Stream stream)
        {
            var memstream = new MemoryStream();
            // Copying into memory first lets a non-seekable source be printed; the copy starts at
            // the source's current position and leaves the source at its end.
            stream.CopyTo(memstream);
            memstream.Position = 0;

            while (memstream.Position < memstream.Length) {
                // Writes each byte as its decimal value on its own line, prefixed with ", ".
                Console.Out.WriteLine(", " + memstream.ReadByte());
            }
        }

        public static void AddRange<TKey, TValue>(this IDictionary<TKey, TValue> target, IEnumerable<KeyValuePair<TKey, TValue>> items)
        {
            foreach (var item in items) {
                // The indexer is used rather than Add, so keys already in the dictionary and
                // repeated keys in items overwrite instead of throwing; the last value for a key
                // wins.
                target[item.Key] = item.Value;
            }
        }

        public static bool If(this bool predicate, Action actionIf)
        {
            if (predicate) {
                actionIf();
            }
            // Returning the predicate unchanged lets calls chain, as in flag.If(a).Unless(b).
            return predicate;
        }

        public static bool NotEqual(this bool value, bool other)
        {
            return value != other;
        }

        public static bool Unless(this bool predicate, Action actionUnless)
        {
            if (!predicate) {
                actionUnless();
            }
            return predicate;
        }

        public static Guid GenerateGuid() => Guid.NewGuid();

        public static T GetRandomItem<T>(this IList<T> items)
        {
            return GetRandomItem(items, Rand);
        }

        public static T GetRandomItem<T>(this IList<T> items, Random random)
        {
            // Next's upper bound is exclusive, so the index is always within the list; an empty
            // list gives default(T) instead of throwing.
            return items.Count > 0 ? items[random.Next(0, items.Count)] : default(T);
        }

        public static T GetRandomItem<T>(this IList<IList<T>> lists)
        {
            // Picks a list first and then an item in it, so items in shorter lists come up more
            // often: with lists of 1 and 4 items, the single item is picked half the time. An
            // empty inner list yields default(T).
            return GetRandomItem(lists[Rand.Next(0, lists.Count)]);
        }

        public static TValue LookUpOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
        {
            // A missing key gives default(TValue), so null or zero cannot be told apart from a
            // stored default.
            return dictionary.TryGetValue(key, out var value) ? value : default(TValue);
        }

        public static void AddKeyValue<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue value)
        {
            // A null dictionary or null key is ignored rather than throwing; an existing key is
            // overwritten.
            if (dictionary.IsNotNull() && key.IsNotNull()) {
                dictionary[key] = value;
            }
        }

        [DebuggerStepThrough]
        public static IList<T> Append<T>(this IList<T> list, IEnumerable<T> items)
        {
            // A null sequence leaves the list as it is; every overload returns the same list so
            // calls can chain.
            if (items.IsNull()) return list;
            foreach (var item in items) {
                list.Add(item);
            }
            return list;
        }

        [DebuggerStepThrough]
        public static List<T> Append<T>(this List<T> list, IEnumerable<T> items)
        {
            if (items.IsNull()) return list;
            list.AddRange(items);
            return list;
        }

        [DebuggerStepThrough]
        public static IList<T> Append<T>(this IList<T> list, T item)
        {
            // Null items are skipped here, unlike AppendIf, which adds whatever item it is given
            // once the condition holds.
            if (!item.IsNull()){
                list.Add(item);
            }
            return list;
        }

        public static IDictionary<TKey, TValue> Append<TKey, TValue>(this IDictionary<TKey, TValue> dict,
            IEnumerable<TValue> values, Func<TValue, TKey> key)
        {
            foreach (var value in values) {
                // Null values are skipped before the key selector runs; values mapping to the same
                // key overwrite each other, last one wins.
                if (value != null)
                    dict[key(value)] = value;
            }
            return dict;
        }

        public static IList<T> AppendIf<T>(this IList<T> list, bool condition, T item)
        {
            if (condition) {
                list.Add(item);
            }
            return list;
        }

        public static MemoryStream ToMemoryStream(this Stream inputStream)
        {
            var memstream = new MemoryStream();
            // Copies from the input's current position to its end; the copy is rewound so it can
            // be read straight away.
            inputStream.CopyTo(memstream);
            memstream.Position = 0;
            return memstream;
        }

        public static IList<Record> ToObjects(this Stream stream)
        {
            // Reads a protobuf RecordSet from the current position to the end of the stream.
            var recordSet = Serializer.Deserialize<RecordSet>(stream);
            // A missing set or null Records list yields an empty array; that array is fixed-size,
            // so Add on the result throws NotSupportedException.
            return recordSet?.Records ?? new Record[0];
        }

        public static IList<T> ToObjects<T>(this Stream stream) where T : Record
        {
            // Cast throws InvalidCastException when any record in the set is not a T.
            return stream.ToObjects().Cast<T>().ToList();
        }

        public static IList<T> ToObjectsWithLength<T>(this Stream stream) where T : Record
        {
            return stream.ToObjectsWithLength().Cast<T>().ToList();
        }

        public static IList<Record> ToObjectsWithLength(this Stream stream)
        {
            // Reads one Base128 length-prefixed RecordSet and leaves the stream just after it, so
            // repeated calls read consecutive sets.
            var recordSet = Serializer.DeserializeWithLengthPrefix<RecordSet>(stream, PrefixStyle.Base128);
            return recordSet?.Records ?? new Record[0];
        }

        /// <summary>
        /// The records as one serialized RecordSet, the form ToObjects reads; the stream is
        /// rewound.
        /// </summary>
        public static MemoryStream ToStream<T>(this IEnumerable<T> records) where T : Record
        {
            var stream = new MemoryStream();
            records.ToStream(stream);
            stream.Position = 0;
            return stream;
        }

        /// <summary>
        /// Writes the records as one serialized RecordSet at the stream's position.
        /// </summary>
        public static void ToStream<T>(this IEnumerable<T> records, Stream stream) where T : Record
        {
            Serializer.Serialize(stream, new RecordSet { Records = records.Cast<Record>().ToList() });
        }

        /// <summary>
        /// Writes the records to a MET file of the given kind at path.
        /// </summary>
        public static void ToMetFile(this IEnumerable<Record> records, MetFileType type, string path)
        {
            // File.Create truncates an existing file; both streams are disposed even when the MET
            // write throws.
            using (var file = File.Create(path))
            using (var contents = records.ToStream())
            {
                new MetFile(type).ToStream(file, contents);
            }
        }

        /// <summary>
        /// Packs a time range into a Data value: TimeStamp holds the start and Value the duration
        /// in milliseconds, which ToRange reverses. A range from 10:00:00 to 10:00:01.5 gives Value
        /// 1500. Float holds whole milliseconds exactly only up to 16,777,216, about 4.66 hours.
        /// </summary>
        public static Data ToData(this Range<DateTime> range, DataStatus status)
        {
            return new Data
            {
                TimeStamp = range.Start,
                Value = (float)(range.End - range.Start).TotalMilliseconds,
                Status = Convert.ToUInt32(status)
            };
        }

        public static Data ToData(this double value, DataStatus status)
        {
            // TimeStamp is left at its default; only the value and status are set.
            return new Data
            {
                Value = (float)value,
                Status = Convert.ToUInt32(status)
            };
        }

        public static Data ToData(this float value, DataStatus status) {
            return new Data {
                Value = value, 
                Status = Convert.ToUInt32(status)
                };
        }

        /// <summary>
        /// Convert.ToInt32 rounds to the nearest integer with ties to even, so 2.5 gives 2 and 3.5
        /// gives 4; values outside int range throw OverflowException.
        /// </summary>
        public static int ToInt(this float value) => Convert.ToInt32(value);

        public static Range<DateTime> ToRange(this Data encodedData)
        {
            var start = encodedData.TimeStamp;
            var end = start.AddMilliseconds(encodedData.Value);
            return new Range<DateTime>(start, end);
        }

        /// <summary>
        /// Lazily yields 0 to n-1; zero or a negative n yields nothing.
        /// </summary>
        public static IEnumerable<int> Range(this int n) {
            for (var i = 0; i < n; i++) {
                yield return i;
            }
        }

        public static bool IsNegative(this double n) => n < 0;

        public static bool IsPositive(this double n) => n > 0;

        public static bool IsNegative(this float n) => n < 0;

        public static bool IsPositive(this float n) => n > 0;

        public static bool IsFinite(this double d)=>!double.IsNaN(d) && !double.IsInfinity(d);

        public static double AddPercentage(this double value, int percent)
        {
            // percent is a whole-number percentage: 200 with 10 gives 20 added, so 220;
            // SubtractPercentage gives 180 for the same input.
            var p = (value * percent) / 100;
            return value + p;
        }

        public static double SubtractPercentage(this double value, int percent)
        {
            var p = (value * percent) / 100;
            return value - p;
        }

        public static double PercentageOf(this double value, int percent)
        {
            return (value * percent) / 100;
        }

        public static float SubtractPercentage(this float value, int percent) {
            var p = (value * percent) / 100;
            return value - p;
        }

        /// <summary>
        /// Each axis is compared separately, so the match region is a square, not a circle; (1,1)
        /// and (1.05,0.95) match under the default tolerance.
        /// </summary>
        public static bool Is(this Point that, Point other, double tolerance = 0.1) {
            return Is(that.X, other.X, tolerance) && Is(that.Y, other.Y, tolerance);
        }

        public static bool Is(this double that, double val, double tolerance = 0.1)
        {
            var variance = Math.Abs(that - val);
            // The tolerance bound is inclusive; the difference is taken in double, so
            // decimal-looking steps such as 1.1 - 1 can land just above 0.1.
            return variance <= tolerance;
        }

        /// <summary>
        /// Exact equality with no tolerance; NaN never matches, not even itself.
        /// </summary>
        public static bool Is(this float n, float comparison) => comparison == n;

        public static void Times(this int n, Action<int> action)
        {
            if (n > 0) {
                // Runs the action with each index from 0 to n-1 in order; zero or negative n runs
                // nothing.
                Range(n).Each(action);
            }
        }

        /// <summary>
        /// Runs <paramref name="action"/> for every item on the UI thread, <paramref name="batchSize"/>
        /// items per UI update, so the UI thread stays responsive between batches.
        /// </summary>
        public static void BatchUI<T>(this IList<T> items, int batchSize, Action<T> action)
        {
            for (int start = 0; start < items.Count; start += batchSize)
            {
                // Each batch is copied into its own list before being queued, so every UI.Update
                // closure keeps its own items; 25 items with batchSize 10 give three updates of
                // 10, 10 and 5.
                var batch = items.Skip(start).Take(batchSize).ToList();
                UI.Update(() => batch.Each(action));
            }
        }

        public static T Single<T>(this IStore store, in Guid<T> id) where T : Record, new()
        {
            // Builds a T whose only set value is Id and passes it to the store as the lookup key.
            return store.Single(new T {Id = id});
        }

        public static T Single<T>(this IStore store, Guid id) where T : Record, new()
        {
            return store.Single(new T {Id = id});
        }

        /// <summary>
        /// A configuration sent to the whole rack (slot 0) replaces the stored one; one sent to a
        /// slot adds and updates that module's records.
        /// </summary>
        public static void StoreSentConfiguration(this IStore store, Stream stream, int slot)
        {
            // Rewinds first so the whole payload is sent or read, whatever position the caller
            // left it at.
            stream.Position = 0;
            if (slot == 0)
            {
                store.Send(stream);
                return;
            }

            // Splits the incoming records by whether their Id already appears in the stored
            // configuration: unknown ones go in the first list, known ones in the second, and the
            // third list is empty.
            var records = stream.ToObjects<Record>();
            // The stored configuration is read once into a set of Ids, so each membership check
            // does not rescan it.
            var known = new HashSet<Guid>(store.Retrieve().ToObjects().Select(r => r.Id));
            store.Transaction(records.Where(r => !known.Contains(r.Id)).ToList(), records.Where(r => known.Contains(r.Id)).ToList(), new List<Record>());
        }

        /// <summary>
        /// Returns null both when the property does not exist and when its value is null, so the
        /// two cases cannot be told apart; GetProperty below throws for a missing property instead.
        /// </summary>
        public static object TryGetProperty(this object subject, string propertyName) {
            var type = subject.GetType();
            var prop = type.GetProperty(propertyName);
            return prop?.GetValue(subject, null);
        }

        public static object GetProperty(this object subject, string property)
        {
            var type = subject.GetType();
            var pInfo = type.GetProperty(property);
            // Type.GetProperty also throws AmbiguousMatchException when more than one public
            // property has this name.
            PreconditionExtensions.Throws<ArgumentException>(pInfo.IsNull(), "Property does not exist on object");
            return pInfo.GetValue(subject, null);
        }

        public static void SetProperty(this object subject, string property, object value)
        {
            var type = subject.GetType();
            var pInfo = type.GetProperty(property);
            PreconditionExtensions.Throws<ArgumentException>(pInfo.IsNull(), "Property does not exist on object");
            pInfo.SetValue(subject, value, null);
        }

        public static bool HasProperty(this object subject, string property) {
            var type = subject.GetType();
            var pInfo = type.GetProperty(property);
            if (pInfo.IsNull()) 
                return false;
            return true;
        }

        /// <summary>
        /// Hides the grid and shows the busy state while the action runs; the finally block
        /// restores both and posts "Operation Complete" even when the action throws, and the
        /// exception still propagates to the caller.
        /// </summary>
        public static void Transaction(this DataGrid grid, Action action) {
            try {
                grid.Visibility = Visibility.Hidden;
                UI.Busy(true);
                UI.Notifier.Notify = string.Empty;

                action();

            } finally {
                grid.Visibility = Visibility.Visible;
                UI.NotBusy();
                UI.Update(() => UI.Notifier.Notify = "Operation Complete", "");
            }
        }

        /// <summary>
        /// This was intended to be a faster VERSION of using new Serializer().CopyObj<T>(object myclass)
        /// </summary>
        public static T CloneNet<T>(this T source)
        {
            // The check uses the static type T, not the runtime type of source, and it runs before
            // the null check, so a null source of a non-serializable T still throws.
            if (!typeof(T).IsSerializable)
            {
                throw new ArgumentException("The type must be serializable.", nameof(source));
            }

            if (source == null) { return default(T); }

            var formatter = new BinaryFormatter();
            using (Stream stream = new MemoryStream())
            {
                // Makes a deep copy by writing the object graph to memory and reading it back from
                // the start.
                formatter.Serialize(stream, source);
                stream.Seek(0, SeekOrigin.Begin);
                return (T) formatter.Deserialize(stream);
            }
        }

        /// <summary>
        /// Drops nulls and keeps a value only when its time or value differs from the one kept
        /// before it, so a point repeated where two windows meet is kept once.
        /// </summary>
        public static IEnumerable<NormevexValue> SequentiallyDistinct(this IEnumerable<NormevexValue> source)
        {
            // Only adjacent repeats are removed: the sequence A, B, A keeps all three. Evaluation
            // is lazy, so source is read as the result is enumerated.
            NormevexValue last = null;
            foreach (var value in source.Where(v => v != null))
            {
                if (last == null || last.TimeValue != value.TimeValue || last.DataValue != value.DataValue)
                {
                    last = value;
                    yield return value;
                }
            }
        }

        /// <summary>
        /// The provider is giving back a waveform dynamically out of the BEAST.
        /// REASON: We have to translate the server time values to Client time for the range of the waveform because UI display 
        /// is done in the Client time zone.
        /// </summary>
        public static IList<NormevexValue> ConvertTime(this IList<NormevexValue> source, DateTimeKind kind)
        {
            // Offsets come from the first and last non-null values, each zero when that value's
            // Kind already matches kind. When both are equal and non-zero the whole list is
            // shifted by that one offset; when they differ, as when the range crosses a daylight
            // saving change or only one end has the wrong kind, each value is converted on its
            // own. When both are zero nothing changes. The list is changed in place and returned.
            var toOffset = GetTimeOffset(source, kind, true);
            var fromOffset = GetTimeOffset(source, kind, false);
            if (toOffset.TotalMinutes == fromOffset.TotalMinutes && Math.Abs(toOffset.TotalMinutes) > 0) {
                // With UTC values in a zone at UTC-5 and kind Local, both offsets are -300
                // minutes, so every value moves back five hours.
                source.Where(mv => mv !=null).Each(mv => mv.AddTimeOffset(toOffset, kind));
            } else if(toOffset.TotalMinutes != fromOffset.TotalMinutes) {
                if (kind == DateTimeKind.Local) {
                    source.Each(mv => mv?.ConvertToLocalTime());
                }
                else {
                    source.Each(mv => mv?.ConvertToUniversalTime());
                }
            }
            return source;
        }

        private static TimeSpan GetTimeOffset(IList<NormevexValue> valueList, DateTimeKind kind, bool isFirst)
        {
            var offset = new TimeSpan();
            // Null entries are skipped, so the first and last real values set the offset; an
            // all-null or empty list gives a zero offset.
            var value = isFirst ? valueList.FirstOrDefault(mv => mv.IsNotNull()) : valueList.LastOrDefault(mv => mv.IsNotNull());

            if (value != null) {
                if (value.TimeValue.Kind != kind) {
                    if (kind == DateTimeKind.Local) {
                        // The offset is the converted time minus the original: 12:00 UTC shown as
                        // 07:00 local gives -5 hours. ToLocalTime treats an Unspecified time as
                        // UTC, and ToUniversalTime treats it as local.
                        offset = value.TimeValue.ToLocalTime() - value.TimeValue;
                    }
                    else {
                        offset = value.TimeValue.ToUniversalTime() - value.TimeValue;
                    }
                }
            }
            return offset;
        }

        public static DataSample ToDataSample(this NormevexValue point)
        {
            // Copies the time, value, status and the three waveform marker flags into a new
            // DataSample.
            return new DataSample(point.TimeValue, point.DataValue) {
                Status = point.Status,
                IsPhaseTrigger = point.IsPhaseTrigger,
                IsWaveformEnd = point.IsWaveformEnd,
                IsWaveformStart = point.IsWaveformStart,
            };
        }

        public static bool IsDataPoint(this DataSample sample)
        {
            // A sample counts as data only when it carries neither the waveform start nor the
            // waveform end marker.
            return !sample.IsWaveformStart && !sample.IsWaveformEnd;
        }

        public static bool IsDataPoint(this NormevexValue sample)
        {
            return !sample.IsWaveformStart && !sample.IsWaveformEnd;
        }
        public static void Log(this Exception ex, string message, string identifier="",
            [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            // A null exception is ignored, so callers can log without checking first.
            if (ex.IsNull()) return;

            var trace = string.Empty;

            if (ex.StackTrace.IsNotNull()) {
                // Newlines in the stack trace become ':' so the trace stays on one log line.
                trace = ex.StackTrace.Replace('\n', ':');
            }

            Core.Log.AtError($"{message} [{ex.GetType()}] {ex.Message}", trace, identifier, file, member, line);

            var aggEx = ex as AggregateException;
            /*These errors we need to log the inner exceptions*/
            if (aggEx != null) {
                /*There will likely be no more visits to Inner Exception*/
                foreach (Exception inner in aggEx.InnerExceptions){
                    // Each inner exception of an AggregateException is logged through this same
                    // method with a prefixed message. Caller information is not passed on, so
                    // these entries carry this method's own file, member and line.
                    Log(inner, $"Inner Exception(s): {message}", identifier);
                }
            }
            else {
                // Follows the inner exception chain recursively; the fault code of a
                // FaultException is logged only at the innermost level, where there is no inner
                // exception left.
                if (ex.InnerException.IsNotNull()) {
                    Log(ex.InnerException, $"Inner Exception: {message}", identifier);
                } else if (ex is FaultException){
                    Core.Log.AtError((ex as FaultException).Code.Name + " < Fault Code for " + message, identifier);
                }
            }
        }

        public static bool HasAttribute(this PropertyInfo info, Type attribute)
        {
            // inherit is false, so attributes declared only on base class members are not seen.
            return info.GetCustomAttributes(attribute, false).Length != 0;
        }

        public static bool HasAttribute(this object obj, Type attribute)
        {
            return obj.GetType().GetCustomAttributes(attribute, false).Length != 0;
        }

        public static T GetAttribute<T>(this PropertyInfo obj)
        {
            // Returns the first attribute of type T on the property, or null when it has none.
            return (T)obj.GetCustomAttributes(typeof(T), false).FirstOrDefault();
        }

        /// <summary>
        /// Retries only on T; any other exception is rethrown at once. retries counts extra
        /// attempts: with retries 2 the action runs at most 3 times, and the third T failure is
        /// rethrown. Each retry waits wait milliseconds, then logs the exception.
        /// </summary>
        public static void OnOnly<T>(this int retries, int wait, Action action) where T: Exception
        {
            var count = 0;
            var done = false;
            while (!done) {
                try {
                    action();
                    done = true;
                }
                catch (Exception e) {
                    if (e is T) {
                        count++;
                        if(count > retries) throw;
                        Thread.Sleep(wait);
                        e.Log("Operation is Busy".AppendBefore("CoreExtensions.cs "));
                    }
                    else {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Same retry counting as OnOnly, so retries 2 gives up to 3 runs, but the retry is logged
        /// at info level with the exception message.
        /// </summary>
        public static void On<T>(this int retries, int wait, Action action) where T : Exception
        {
            var count = 0;
            var done = false;
            while (!done) {
                try {
                    action();
                    done = true;
                }
                catch (Exception ex) {
                    if(ex is T == false) throw;
                    count++;
                    if(count > retries) throw;
                    Thread.Sleep(wait);
                    Core.Log.AtInfo($"Operation threw, retrying... {ex.Message}");
                }
            }
        }

        /// <summary>
        /// The reverse filter: T is rethrown at once and every other exception is retried. Because
        /// the check is count &gt;= retries, retries is the total number of runs: 3 means at most
        /// 3, and 0 or 1 means a single run.
        /// </summary>
        public static void OnErrorRetryExceptWhen<T>(this int retries, int wait, Action action) where T : Exception
        {
            var count = 0;
            var done = false;
            while (!done) {
                try {
                    action();
                    done = true;
                }
                catch (Exception ex) {
                    if(ex is T) throw;
                    count++;
                    if(count >= retries) throw;
                    Thread.Sleep(wait);
                    Core.Log.AtInfo($"Operation threw, retrying... {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Finds a parent of a given item on the visual tree.
        /// </summary>
        /// <typeparam name="T">The type of the queried item.</typeparam>
        /// <param name="child">A direct or indirect child of the queried item.</param>
        /// <returns>The first parent of the queried item.</returns>
        public static T TryFindParent<T>(this DependencyObject child) where T : DependencyObject
        {
            // The child itself is never tested; the walk starts at its parent and moves up until a
            // T is found or the root is passed, returning the nearest such ancestor or null.
            var parentObject = GetParentObject(child);

            if (parentObject == null) return null;

            var parent = parentObject as T;
            return parent ?? TryFindParent<T>(parentObject);
        }

        /// <summary>
        /// This method is an alternative to WPF's
        /// <see cref="VisualTreeHelper.GetParent"/> method, which also
        /// supports content elements. Do note, that for content elements,
        /// this method falls back to the logical tree of the element!
        /// </summary>
        /// <param name="child">The item to be processed.</param>
        /// <returns>The submitted item's parent, if available. Otherwise null.</returns>
        private static DependencyObject GetParentObject(this DependencyObject child)
        {
            if (child == null) return null;
            //handle content elements separately
            if (child is ContentElement contentElement)
            {
                // Content elements are not part of the visual tree, so their content parent is
                // tried first and then the logical parent.
                var parent = ContentOperations.GetParent(contentElement);
                if (parent != null) return parent;

                return !(contentElement is FrameworkContentElement fce) ? null : fce.Parent;
            }
            //also try searching for parent in framework elements (such as DockPanel, etc)
            if (child is FrameworkElement frameworkElement)
            {
                // The logical parent of a FrameworkElement is preferred; only when it is null does
                // the visual tree decide.
                var parent = frameworkElement.Parent;
                if (parent != null) return parent;
            }
            //if it’s not a ContentElement/FrameworkElement, rely on VisualTreeHelper
            return VisualTreeHelper.GetParent(child);
        }

        /// <summary>
        /// Searches the visual tree depth-first, each child checked before its own descendants, and
        /// stops at the first element whose runtime type is exactly T, so subclasses of T do not
        /// count at that check.
        /// </summary>
        public static T GetChild<T>(this DependencyObject obj)where T : DependencyObject
        {
            DependencyObject child = null;

            for (var x = 0; x < VisualTreeHelper.GetChildrenCount(obj); x++)
            {
                child = VisualTreeHelper.GetChild(obj, x);

                if (child.GetType() == typeof(T))
                {
                    break;
                }

                child = GetChild<T>(child);
                if (child != null && child.GetType() == typeof(T))
                {
                    break;
                }
            }

            return child as T;
        }

        public static IDictionary<string, TOut> GetPropertiesOfType<TOut>(this object obj)
        {
            // Only readable public properties whose declared type is exactly TOut are taken, keyed
            // by name; every getter is called.
            return obj.GetType().GetProperties()
                .Where(p => p.CanRead && p.PropertyType == typeof(TOut))
                .ToDictionary(p => p.Name, p => (TOut)p.GetValue(obj, null));
        }

        /// <summary>
        /// Builds an indented text listing of an object's public properties, one per line or
        /// comma-joined with singleLine. Collections list each item, or only their count when
        /// counts is set, and deep prints items recursively one tab level further. filter, when
        /// given, is a list of the only property names shown.
        /// </summary>
        public static string PrettyPrint(this object obj, string print = "", int tab = 1, string[] filter = null, bool singleLine = false, bool counts = false, bool deep=false)
        {
            try {
                var separator = singleLine ? "=" : Environment.NewLine;
                var property = singleLine ? ", " : Environment.NewLine;
                var theTab = singleLine ? " " : "\t";
                // In multi-line mode names are padded with spaces so the values line up in a
                // column.
                Func<string, string> pad = prop => singleLine ? prop + " -> " : prop.PadRight(40 - prop.Length); 
                if (singleLine) singleLine.If(() => print += Environment.NewLine);
                var type = obj.GetType();
                var localTabs = "";
                // Each level of tab adds two tab units, so the default tab 1 indents the type name
                // by two tabs.
                tab.Times(i => localTabs += theTab + theTab);
                print += localTabs + type.Name + Environment.NewLine;
                localTabs += theTab;

                foreach (PropertyInfo prop in type.GetProperties()) {
                    // Properties named in RecordExtensions.IgnoreProperties are skipped: a
                    // property is left out when any entry there Contains its name.
                    if (RecordExtensions.IgnoreProperties.Any(s => s.Contains(prop.Name)))
                        continue;
                    if(filter != null && !filter.Contains(prop.Name)) continue;
                    // Indexed properties are skipped because reading them needs index arguments.
                    if (prop.GetIndexParameters().Length != 0)
                        continue;

                    /*In a try catch to handle objects that don't have a get*/
                    try {
                        var val = prop.GetValue(obj, null);
                        if (val is ICollection && !(val is string)) {
                            var objs = new ArrayList(val as ICollection);
                            // An empty collection prints nothing unless counts is set, in which
                            // case it prints a zero count.
                            if (objs.Count > 0) {
                                print += localTabs + prop.Name + ":" + separator;
                                if (!counts) {
                                    for (var i = 0; i < objs.Count; i++) {
                                        print += localTabs + "\t" + i + "\t\t" + (objs[i] == null ? "NULL" : deep ? objs[i].PrettyPrint("", tab + 1, deep:true) : objs[i].ToString()) + property;
                                    }
                                }
                                else {
                                    print += localTabs + "count = " + objs.Count + property;
                                }
                            }
                            else {
                                if (counts) {
                                    print += localTabs + prop.Name + "\t count = 0" + property;
                                }
                            }
                        }
                        else if (val.IsNotNull()) {
                            if (val is DateTime) {
                                // DateTime values are printed with hundredths of a second.
                                val = ((DateTime)val).ToString("MM/dd/yyyy HH:mm:ss.ff");
                            }
                            /*Pretty Print of Objects such as Guids / HadPipeLine etc*/
                            print += localTabs + pad(prop.Name) + "\t" + val + property;
                        }
                    } catch (Exception ex) {
                        // A failing getter is logged and only that property is left out; the rest
                        // of the listing goes on.
                        ex.Log("Failed to parse property in pretty print");
                    }
                }
            } catch (Exception ae) {
                ae.Log("Yo");
            }
            // On any failure the text built so far is returned, not an exception.
            return print;
        }

        public static object CreateGenericList(this Type typeX)
        {
            // Builds a List<typeX> at runtime and returns it as object, for callers that know the
            // element type only as a Type.
            return Activator.CreateInstance(typeof(List<>).MakeGenericType(typeX));
        }

        public static float ToDecimals(this float val, int decimals) => (float)Math.Round(val, decimals);

        /// <summary>
        /// Fewer decimals as the value grows: 0.12345 gives 0.123, 5.678 gives 5.68, 56.78 gives
        /// 56.8 and 567.8 gives 568. Every negative value takes the first branch and keeps three
        /// decimals.
        /// </summary>
        public static float AmplitudeRounding(this float val)
        {
            if (val < 1) {
                return (float) Math.Round(val, 3);
            }
            if (val < 10) {
                return (float)Math.Round(val, 2);
            }
            if (val < 100) {
                return (float)Math.Round(val, 1);
            }
            {
                return (float)Math.Round(val);
            }
        }

        public static T Let<T>(this object me, Action<T> action) where T : class
        {
            // The action runs only when me is a T; the cast result, or null, is returned either
            // way.
            var tme = me as T;
            if (tme != null) {
                action(tme);
            }
            return tme;
        }

        public static double ToRadians(this float val)
        {
            return val * (Math.PI/180);
        }

        /// <summary>
        /// The largest power of two not above the value (1024 for 1500, 1024 for 1024); 0 below 1.
        /// </summary>
        public static int RoundDownToPowerOf2(this int value)
        {
            if (value < 1)
            {
                return 0;
            }

            var power = 1;
            // Comparing against value / 2 instead of doubling and comparing stops power before it
            // can pass int.MaxValue; for int.MaxValue the result is 2^30.
            while (power <= value / 2)
            {
                power *= 2;
            }

            return power;
        }

        public static double ToRadians(this double val)
        {
            return val * (Math.PI/180);
        }

        public static double ToDegrees(this double val)
        {
            // A negative angle gets 360 added once, so -π/2 gives 270; angles below -2π stay
            // negative and angles above 2π are not wrapped.
            double degrees = val * (180 / Math.PI);
            if (degrees < 0) {
                degrees = 360 + degrees;
            }
            return degrees;
        }

        public static double ToUnitPhase(this double val) {
            // C#'s % keeps the sign of the dividend: 370 gives 10 but -30 stays -30.
            return val % 360;
        }

        public static double Padding(this double val, int multiple) {
            var multi = Math.Abs(multiple);
            // The value is truncated to an integer and brought to a multiple of |multiple|, then
            // multiple is added once: 23.7 with 10 gives 20 + 10 = 30, an exact 30 gives 40, and
            // 23.7 with -10 gives 20 - 10 = 10. A multiple of 0 throws DivideByZeroException.
            val = Math.DivRem((int)val, multi, out int remd) * multi;
            val += multiple;
            return val;
        }

        public static double CeilingTruncate(this double val, int places) {
            double pt = Math.Pow(10, places);
            // Rounds up at the given number of decimals: 1.231 with 2 places gives 123.1, ceiling
            // 124, so 1.24.
            return Math.Ceiling(val * pt) / pt;
        }

        /// <summary>
        /// Sets the waveform bit on the TimeSeriesData points together with the status of the matching fast trend values.
        /// </summary>
        public static void SetWaveformStatus(this TimeSeriesData tsd, IList<Record> configRecords,
            Func<CrashFileTypes, IList<CacheId>, DateTime, DateTime, int, DataRetrievalAlgorithm, CancellationTokenSource, IList<TimeSeriesData>> getValuesFunc)
        {
            // The cache key names the waveform record's Id as a series with many values.
            var id = new CacheId(tsd.Id, DataReference.HasManyValues);

            //Get the start and end times for the waveform record
            var wfStartTime = tsd.Points[0].TimeValue;
            var wfEndTime = tsd.Points[tsd.Points.Count-1].TimeValue;



            IList<NormevexValue> wfStatusList = new List<NormevexValue>();
            // The span is sent in UTC, whatever kind the points carry.
            Core.Log.It("GetWaveformStatus", () => wfStatusList = GetWaveformStatus(id, wfStartTime.ToUniversalTime(), wfEndTime.ToUniversalTime(), configRecords, getValuesFunc));

            Core.Log.It("AssignWaveformStatus", () => {
                // GetWaveformStatus always returns at least its start entry, so this guard matters
                // only if the step above left the empty list in place.
                if (wfStatusList.Count > 0) {
                    NormevexValue currentStatus = wfStatusList[0];
                    NormevexValue nextStatusChange = null;
                    int listIdx = 0;
                    if (wfStatusList.Count > 1) {
                        nextStatusChange = wfStatusList[1];
                        listIdx = 1;
                    }
                    // Two-cursor walk: currentStatus is the status in force and nextStatusChange the next status change.
                    // A point at or after nextStatusChange moves the cursors forward by one change only, so
                    // several changes between two adjacent points are taken up one per point.
                    foreach (NormevexValue result in tsd.Points) {
                        if (nextStatusChange == null || result.TimeValue < nextStatusChange.TimeValue) {
                            // Valid is always set, OR'ed with the status in force at this point's
                            // time.
                            result.Status = (uint)DataStatus.Valid | currentStatus.Status;
                        }
                        else {
                            currentStatus = nextStatusChange;
                            if (wfStatusList.Count > listIdx + 1) {
                                nextStatusChange = wfStatusList[listIdx + 1];
                                listIdx = listIdx + 1;
                            }
                            else {
                                nextStatusChange = null;
                            }
                            result.Status = (uint)DataStatus.Valid | currentStatus.Status;
                        }
                    }
                }
            });
        }

        private static IList<NormevexValue> GetWaveformStatus(CacheId id, DateTime wfStartTime, DateTime wfEndTime, IList<Record> configRecords,
            Func<CrashFileTypes, IList<CacheId>, DateTime, DateTime, int, DataRetrievalAlgorithm, CancellationTokenSource, IList<TimeSeriesData>> getValuesFunc)
        {
            // The start entry at DateTime.MinValue carries Valid, so points before the first
            // recorded change are marked Valid.
            var wfStatusList = new List<NormevexValue>() { new NormevexValue(DateTime.MinValue, 0, (uint)DataStatus.Valid) };
            // The waveform record is matched either by its own Id or by its MeasurementId; any
            // lookup failing below returns just the start entry.
            var wfRec = configRecords.OfType<Waveform>().FirstOrDefault(wf => wf.Id == id.Id || wf.MeasurementId == id.Id);
            if (wfRec.IsNull()) return wfStatusList;
            var wfMeas = configRecords.OfType<Measurement>().FirstOrDefault(m => m.Id == wfRec.MeasurementId);
            if (wfMeas.IsNull()) return wfStatusList;
            // The fast trend measurement is the primary measurement sharing a parent with the
            // waveform's measurement.
            var fastTrendMeas = configRecords.OfType<Measurement>().FirstOrDefault(m => m.ParentId == wfMeas.ParentId && m.IsPrimary);
            if (!fastTrendMeas.IsNotNull()) return wfStatusList;
            // Only the first series returned is used; its time span is the waveform's own.
            var statusList = getValuesFunc(CrashFileTypes.FastTrend, new List<CacheId> {new CacheId(fastTrendMeas.Id, DataReference.HasManyValues)}, wfStartTime,
                wfEndTime, 1024, DataRetrievalAlgorithm.PlotValues, new CancellationTokenSource());
            if (statusList.Count <= 0) return wfStatusList;
            uint prevStatus = (uint)DataStatus.Valid;
            // Keeps only the points where the status changes, starting from Valid: statuses Valid,
            // Valid, X, X, Valid add the first X point and the final Valid point.
            foreach (var point in statusList.First().Points) {
                if (point.Status != prevStatus) {
                    wfStatusList.Add(point);
                    prevStatus = point.Status;
                }
            }

            return wfStatusList;
        }
    }
}
