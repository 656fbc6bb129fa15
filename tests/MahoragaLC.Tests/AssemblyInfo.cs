// The stand-ins hold global state as Unity does, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
