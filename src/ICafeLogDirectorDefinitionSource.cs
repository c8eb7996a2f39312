using System.Collections.Generic;

namespace InternetCafeIdle
{
    /// <summary>The message definitions the director and its selection engine choose from.</summary>
    public interface ICafeLogDirectorDefinitionSource
    {
        IReadOnlyList<CafeLogMessageDefinition> All { get; }

        bool TryGetById(string definitionId, out CafeLogMessageDefinition definition);
    }
}
