// The game and the plug-in keep static state, as in the game, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
