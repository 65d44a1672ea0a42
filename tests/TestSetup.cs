using Xunit;

// The host stand-in is one process-wide host, as the real one is: tests take turns with it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
