/*
 * Snapshot of what the research flow is waiting on: the kind of wait, the research, a remaining
 * count, a price and whether that price is affordable. IsSameAs compares these values field by
 * field and matches the research by id rather than by reference.
 */
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    public readonly struct ResearchWaitState
    {
        public ResearchWaitState(ResearchWaitKind kind, ResearchDefinition definition, int remaining, BigDouble price, bool affordable = false)
        {
            Kind = kind;
            Definition = definition;
            Remaining = remaining;
            Price = price;
            Affordable = affordable;
        }

        public ResearchWaitKind Kind { get; }
        public ResearchDefinition Definition { get; }
        public int Remaining { get; }
        public BigDouble Price { get; }
        public bool Affordable { get; }
        public string DefinitionId => Definition == null ? string.Empty : Definition.ResearchId;

        /// <summary>
        /// Two null definitions compare equal through their shared empty id.
        /// </summary>
        public bool IsSameAs(ResearchWaitState other)
        {
            return Kind == other.Kind
                && DefinitionId == other.DefinitionId
                && Remaining == other.Remaining
                && Price == other.Price
                && Affordable == other.Affordable;
        }
    }
}
