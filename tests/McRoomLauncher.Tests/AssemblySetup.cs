using Xunit;

// The program keeps its paths and portal address in static fields: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
