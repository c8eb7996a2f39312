using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>
    /// Tests that use the engine stand-in's global state (objects, Time, Application, PlayerPrefs)
    /// run one at a time in this collection.
    /// </summary>
    [CollectionDefinition("Engine", DisableParallelization = true)]
    public sealed class EngineCollection
    {
    }
}
