namespace InternetCafeIdle
{
    /// <summary>
    /// A player intent for the sim. Ids carries a selection of up to MaxIds slots.
    /// </summary>
    public struct KingsSimCommand
    {
        public const int MaxIds = 32;

        public SpaceRtsSimCommandKind Kind;
        public int Player;
        public int[] Ids;
        /// <summary>
        /// Only the first IdCount entries of Ids are meaningful; the array may be longer.
        /// </summary>
        public int IdCount;
        public int TargetId;
        public int X;
        public int Y;
        public int TileX;
        public int TileY;
        public SpaceRtsBuildingKind Building;
        public KingsProduct Product;
        public int QueueSlot;

        /// <summary>A payload command. The ids array is referenced, not copied.</summary>
        public static KingsSimCommand Make(SpaceRtsSimCommandKind kind, int player, int[] ids, int idCount)
        {
            // Ids is shared with the caller, so refilling that array afterwards changes this
            // command's selection too.
            return new KingsSimCommand { Kind = kind, Player = player, Ids = ids, IdCount = idCount };
        }
    }
}
