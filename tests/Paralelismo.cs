using Xunit;

// The tests share the offline store of the test folder and the proxy's static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
