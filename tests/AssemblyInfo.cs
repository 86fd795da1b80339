using Xunit;

// Tests share the stand-in's static AutoCAD state and Singleton<Config>, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
