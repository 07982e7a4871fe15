using Xunit;

// The station's handlers keep static state (base path, tier limits, timers): test classes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
