using Xunit;

// The drivers share the processor's licensing runtime, its port and the MyAir site registry.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
