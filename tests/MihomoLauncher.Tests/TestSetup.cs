using Xunit;

// Settings, texts and caches are static in the launcher, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
