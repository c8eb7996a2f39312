/*
 * Passes comment selection straight to CafeLogSelectionRules.Select. The memory argument is
 * optional and defaults to null.
 */
using System.Collections.Generic;

namespace InternetCafeIdle
{
    public static class CafeLogCommentSelector
    {
        public static CafeLogSelectionResult Select(
            IReadOnlyList<CafeLogMessageDefinition> definitions,
            CafeLogSelectionContext context,
            CafeLogSelectionMemory memory = null)
        {
            return CafeLogSelectionRules.Select(definitions, context, memory);
        }
    }
}
