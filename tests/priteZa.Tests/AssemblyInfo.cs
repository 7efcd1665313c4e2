using Xunit;

// The service keeps its state in one data folder and listens on one port, so the tests run one
// at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
