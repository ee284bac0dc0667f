using Xunit;

// The engine stand-in's player loop and the game's singletons are static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
