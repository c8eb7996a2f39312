namespace InternetCafeIdle
{
    /// <summary>
    /// A pile on the FreeCell table: one of four free cells, four foundations or eight columns.
    /// Compared by value.
    /// </summary>
    public readonly struct FreeCellPile
    {
        public FreeCellPile(FreeCellPileKind kind, int index)
        {
            Kind = kind;
            Index = index;
        }

        public FreeCellPileKind Kind { get; }
        public int Index { get; }

        public static FreeCellPile Cell(int index)
        {
            return new FreeCellPile(FreeCellPileKind.Cell, index);
        }

        public static FreeCellPile Foundation(int index)
        {
            return new FreeCellPile(FreeCellPileKind.Foundation, index);
        }

        public static FreeCellPile Column(int index)
        {
            return new FreeCellPile(FreeCellPileKind.Column, index);
        }
    }
}
