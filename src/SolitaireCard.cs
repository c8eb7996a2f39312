namespace InternetCafeIdle
{
    /// <summary>
    /// Card ids 0..51 in the order of the theme's faces: clubs, diamonds, hearts, spades, and ace
    /// to king within a suit. Example: 0 is the ace of clubs, 25 the king of diamonds.
    /// </summary>
    public static class SolitaireCard
    {
        public const int Count = 52;
        public const int RanksPerSuit = 13;

        /// <summary>Rank 1 (ace) to 13 (king).</summary>
        public static int GetRank(int card)
        {
            return card % RanksPerSuit + 1;
        }

        /// <summary>Suit 0 (clubs) to 3 (spades).</summary>
        public static int GetSuit(int card)
        {
            return card / RanksPerSuit;
        }

        /// <summary>Diamonds and hearts are red.</summary>
        public static bool IsRed(int card)
        {
            int suit = GetSuit(card);
            return suit == 1 || suit == 2;
        }
    }
}
