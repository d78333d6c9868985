using System;
using System.Collections.Generic;
using System.Linq;
using Moq;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Services;
using Xunit;
using Record = Normevex.Core.Model.Record;

namespace Normevex.Tests.CoreDisplay
{
    /// <summary>
    /// Jobs from the rack's test runs: once a database is open, each TestRun record in the
    /// configuration store is a job range on its asset; a job's ranges are merged and trimmed to
    /// the period asked for; runs seen while no database is open are dropped, and closing the
    /// database forgets every job.
    /// </summary>
    public class JobServiceTests
    {
        private static readonly DateTime Day = new DateTime(2024, 5, 1, 0, 0, 0, DateTimeKind.Utc);
        private readonly Mock<IStore> store = new Mock<IStore>();
        private readonly Mock<IProviderEvents> providerEvents = new Mock<IProviderEvents>();
        private readonly Guid<IAsset> compressor = Guid<IAsset>.NewGuid();
        private readonly RackJobService jobs;

        public JobServiceTests()
        {
            jobs = new RackJobService(store.Object, null, providerEvents.Object);
            jobs.Start();
        }

        private TestRun Run(double fromHour, double toHour)
        {
            return new TestRun { Id = Guid.NewGuid(), TestRunAssetId = compressor, StartTime = Day.AddHours(fromHour), EndTime = Day.AddHours(toHour) };
        }

        private IList<Range<DateTime>> Ranges(double fromHour, double toHour)
        {
            return jobs.GetJobRanges(compressor, Range<DateTime>.Create(Day.AddHours(fromHour), Day.AddHours(toHour)));
        }

        [Fact]
        public void TestRunsBecomeJobRangesMergedAndTrimmedToThePeriod()
        {
            var stored = Run(1, 3);
            store.Setup(s => s.All(It.IsAny<TestRun>())).Returns(new[] { stored });
            var updated = new List<Guid>();
            jobs.JobsUpdatedEvent += (ids, args) => { lock (updated) { updated.AddRange(ids); } };

            providerEvents.Raise(p => p.DatabaseInitializedEvent += null);
            var added = Run(2, 5);
            store.Raise(s => s.Added += null, new List<Record> { added, Run(7, 8), new Transducer() });

            Assert.True(jobs.HasJobs(compressor));
            Assert.Equal(new[] { (Day.AddHours(4), Day.AddHours(5)), (Day.AddHours(7), Day.AddHours(7.5)) },
                Ranges(4, 7.5).Select(r => (r.Start, r.End)));
            Assert.Empty(Ranges(10, 12));
            Assert.Null(jobs.GetJobRanges(Guid.NewGuid(), Range<DateTime>.Create(Day, Day.AddHours(1))));
            Assert.True(System.Threading.SpinWait.SpinUntil(() => { lock (updated) { return updated.Contains(added.Id) && updated.Contains(stored.Id); } }, TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public void ARunThatBridgesTwoJobRangesMergesThemIntoOne()
        {
            store.Setup(s => s.All(It.IsAny<TestRun>())).Returns(new[] { Run(1, 2), Run(3, 4), Run(1.5, 3.5) });
            providerEvents.Raise(p => p.DatabaseInitializedEvent += null);

            Assert.Equal(new[] { (Day.AddHours(1), Day.AddHours(4)) }, Ranges(0, 24).Select(r => (r.Start, r.End)));
        }

        [Fact]
        public void AnUpdatedRunReplacesItsEarlierRange()
        {
            var run = Run(1, 5);
            store.Setup(s => s.All(It.IsAny<TestRun>())).Returns(new[] { run });
            providerEvents.Raise(p => p.DatabaseInitializedEvent += null);

            run.EndTime = Day.AddHours(2);
            store.Raise(s => s.Updated += null, new List<Record> { run });

            Assert.Equal(new[] { (Day.AddHours(1), Day.AddHours(2)) }, Ranges(0, 24).Select(r => (r.Start, r.End)));
        }

        [Fact]
        public void RunsWhileNoDatabaseIsOpenAreDroppedAndClosingForgetsTheJobs()
        {
            store.Setup(s => s.All(It.IsAny<TestRun>())).Returns(new TestRun[0]);
            store.Raise(s => s.Added += null, new List<Record> { Run(1, 2) });
            Assert.False(jobs.HasJobs(compressor));

            providerEvents.Raise(p => p.DatabaseInitializedEvent += null);
            store.Raise(s => s.Updated += null, new List<Record> { Run(1, 2) });
            Assert.Single(Ranges(0, 24));

            providerEvents.Raise(p => p.DatabaseClosedEvent += null);
            Assert.False(jobs.HasJobs(compressor));
            store.Raise(s => s.Added += null, new List<Record> { Run(3, 4) });
            Assert.Null(Ranges(0, 24));
        }
    }
}
