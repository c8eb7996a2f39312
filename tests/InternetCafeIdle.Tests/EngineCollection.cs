using Xunit;

// The game is single-threaded: its renderers and services keep static tables, so test classes run
// one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InternetCafeIdle.Tests
{
    /// <summary>
    /// Tests that use global state (the engine stand-in's objects, Time and Application, or the
    /// software renderers' shared tables) run one at a time in this collection.
    /// </summary>
    [CollectionDefinition("Engine", DisableParallelization = true)]
    public sealed class EngineCollection
    {
    }
}
