using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using Normevex.Core;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Threading;
using Normevex.CoreDisplay.DataSources;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Services;
using Xunit;

namespace Normevex.Tests.CoreDisplay
{
    /// <summary>
    /// The data store hands a plot's subscription to its data sources and passes what they read
    /// back through the callback scheduler; here the source is a CSV file per measurement.
    /// </summary>
    public class DataStoreTests : IDisposable
    {
        private static readonly DateTime Start = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);

        private readonly string folder = Path.Combine(Path.GetTempPath(), "nvx-datastore-" + Guid.NewGuid().ToString("N"));

        private readonly Guid measurementId = Guid.NewGuid();

        private readonly Guid secondId = Guid.NewGuid();

        private readonly Guid thirdId = Guid.NewGuid();

        private readonly TheDataStore store;

        public DataStoreTests()
        {
            Directory.CreateDirectory(folder);
            WriteCsv(measurementId, 1.5, 2.5, 4.0);
            WriteCsv(secondId, 7);
            WriteCsv(thirdId, 9);

            // As the client's data module does: one scheduler for requests, one for callbacks.
            TheDataStore.Request = new SchedulerService();
            TheDataStore.Callback = new SchedulerService();
            var provider = new ConnectionService(new[] { (IProviderType)new ActiveProvider().GetTransparentProxy() }, new IProviderEventsType[0], new IAFProviderType[0]);
            var csv = new CsvDataSource(folder, provider, "csv");
            store = new TheDataStore(provider, null, null, null, null, new IDataSource[] { csv }, null, new ITimeService[0], null, null, null, null, new List<Normevex.Core.Model.Record>(), "test");
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private void WriteCsv(Guid id, params double[] values)
        {
            var rows = values.Select((v, i) => Start.AddSeconds(i).ToString("o") + "," + v.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",0");
            File.WriteAllLines(Path.Combine(folder, id + ".csv"),
                new[] { "DataHeader_Timestamp".TranslateGeneratedString() + "," + "DataHeader_Value".TranslateGeneratedString() + "," + "DataHeader_SampleType".TranslateGeneratedString() }.Concat(rows));
        }

        private static SubscriberPreferences Preference(Guid id, Guid traceId)
        {
            return new SubscriberPreferences(id, "", "", Guid.NewGuid(), DataReference.HasTestWaveformA, traceId, 0, "A");
        }

        private IList<SubscriberPreferences> Preferences()
        {
            return new List<SubscriberPreferences> { Preference(measurementId, Guid.Empty) };
        }

        [Fact]
        public void SubscriberGetsTheFileValuesAndTheStoreServesThemAfterwards()
        {
            // Before anything subscribed the file is not read, so a one-off read finds nothing.
            Assert.Empty(store.GetData(Guid.NewGuid(), Preferences(), 100, 100));

            var received = new BlockingCollection<IList<TimeSeriesData>>();
            var subscriptionId = Guid.NewGuid();
            var initial = store.Subscribe(subscriptionId, received.Add, Preferences(), 100, 100, TimeSeriesType.Element);

            // Until data arrives the subscriber gets one cleared placeholder per element.
            var placeholder = Assert.Single(initial);
            Assert.True(placeholder.ClearData);
            Assert.Equal(measurementId, placeholder.Id);

            Assert.True(received.TryTake(out var data, 10000));
            var series = Assert.Single(data);
            Assert.Equal(measurementId, series.Id);
            Assert.Equal(new[] { 1.5, 2.5, 4.0 }, series.Points.Select(p => p.DataValue));
            Assert.Equal(new[] { 0.0, 1, 2 }, series.Points.Select(p => (p.TimeValue.ToUniversalTime() - Start).TotalSeconds));
            Assert.All(series.Points, p => Assert.Equal((uint)DataStatus.Valid, p.Status));

            // The values read for the subscriber are kept, and one-off reads are served from them.
            var again = Assert.Single(store.GetData(Guid.NewGuid(), Preferences(), 100, 100).SelectMany(d => d));
            Assert.Equal(new[] { 1.5, 2.5, 4.0 }, again.Points.Select(p => p.DataValue));

            store.Unsubscribe(subscriptionId);
        }

        [Fact]
        public void AddedItemsFetchOnlyTheTracesTheyChange()
        {
            var received = new BlockingCollection<IList<TimeSeriesData>>();
            var subscriptionId = Guid.NewGuid();
            var traceX = Guid.NewGuid();
            store.Subscribe(subscriptionId, received.Add, new List<SubscriberPreferences> { Preference(measurementId, traceX) }, 100, 100, TimeSeriesType.Element);
            Assert.True(received.TryTake(out _, 10000));

            // An item on a new trace is fetched alone.
            store.AddItems(subscriptionId, new List<SubscriberPreferences> { Preference(secondId, Guid.NewGuid()) });
            Assert.True(received.TryTake(out var newTrace, 10000));
            Assert.Equal(new[] { secondId }, newTrace.Select(s => s.Id));

            // An item on a trace already shown refetches that whole trace.
            store.AddItems(subscriptionId, new List<SubscriberPreferences> { Preference(thirdId, traceX) });
            Assert.True(received.TryTake(out var sameTrace, 10000));
            Assert.Equal(new[] { measurementId, thirdId }, sameTrace.Select(s => s.Id).OrderBy(i => i == thirdId));
            Assert.Equal(new[] { 9.0 }, sameTrace.Single(s => s.Id == thirdId).Points.Select(p => p.DataValue));

            store.Unsubscribe(subscriptionId);
        }

        /// <summary>
        /// A provider that is connected: reports itself active and the current server time, and
        /// answers everything else with nothing.
        /// </summary>
        private sealed class ActiveProvider : RealProxy
        {
            public ActiveProvider() : base(typeof(IProviderType))
            {
            }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                var returnType = ((MethodInfo)call.MethodBase).ReturnType;
                object result = call.MethodName == "IsActive" ? true
                    : call.MethodName == "GetServerTimeUniversal" ? DateTime.UtcNow
                    : returnType.IsValueType && returnType != typeof(void) ? Activator.CreateInstance(returnType) : null;
                return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
            }
        }
    }
}
