// The plug-in keeps static state (configuration store, item caches, receivers), so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
