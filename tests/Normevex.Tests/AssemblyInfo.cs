using Xunit;

// The project's records, stores and their static registrations are shared process-wide, so the
// tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
