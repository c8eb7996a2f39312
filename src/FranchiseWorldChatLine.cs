namespace InternetCafeIdle
{
    /// <summary>
    /// One line of the franchise world's chat channel. It holds its market, pool tag and row. It also holds
    /// the city, the nick numbers, the mojibake seed and the barrier it calls for.
    /// </summary>
    public struct FranchiseWorldChatLine
    {
        /// <summary>The line's market row.</summary>
        public int Market;
        /// <summary>Which row pool the line comes from.</summary>
        public FranchiseWorldChatTag Tag;
        /// <summary>The pool row.</summary>
        public int Line;
        /// <summary>The city number (%city%).</summary>
        public int City;
        /// <summary>The nick group number (%group%).</summary>
        public int NickGroup;
        /// <summary>The nick number (%nick%).</summary>
        public int Nick;
        /// <summary>More than 0 scrambles the shown text; 0 shows the clean line.</summary>
        public int MojibakeSeed;
        /// <summary>The calling barrier, or None when the row names none.</summary>
        public FranchiseWorldBarrier Fix;

        /// <summary>True when the line is shown as mojibake.</summary>
        public bool IsMojibake
        {
            // Both zero and negative seeds show the clean line.
            get { return MojibakeSeed > 0; }
        }

        /// <summary>True when the row names a barrier.</summary>
        public bool HasFix
        {
            get { return Fix != FranchiseWorldBarrier.None; }
        }
    }
}
