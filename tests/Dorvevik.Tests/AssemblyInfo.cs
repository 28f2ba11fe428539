using Xunit;

// The back end keeps process-wide state (MessageHandler.IsConnected, TempMap, Config): the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
