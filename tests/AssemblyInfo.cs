using Xunit;

// The stand-ins listen on fixed ports and the framework keeps static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
