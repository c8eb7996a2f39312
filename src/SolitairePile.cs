namespace InternetCafeIdle
{
    /// <summary>
    /// A pile on the Klondike table: the stock, the waste, one of four foundations or one of seven
    /// tableau columns. Compared by value.
    /// </summary>
    public readonly struct SolitairePile
    {
        public const int FoundationCount = SolitaireGame.FoundationCount;
        public const int TableauCount = SolitaireGame.TableauCount;

        public SolitairePile(SolitairePileKind kind, int index)
        {
            Kind = kind;
            Index = index;
        }

        public SolitairePileKind Kind { get; }
        /// <summary>Zero for the stock and the waste.</summary>
        public int Index { get; }

        public static SolitairePile Stock
        {
            get { return new SolitairePile(SolitairePileKind.Stock, 0); }
        }

        public static SolitairePile Waste
        {
            get { return new SolitairePile(SolitairePileKind.Waste, 0); }
        }

        public static SolitairePile Foundation(int index)
        {
            return new SolitairePile(SolitairePileKind.Foundation, index);
        }

        public static SolitairePile Tableau(int index)
        {
            return new SolitairePile(SolitairePileKind.Tableau, index);
        }
    }
}
