namespace InternetCafeIdle
{
    /// <summary>
    /// What the status bar shows for one frame. Weapon is the 1-based selected slot (0 for
    /// none), WeaponsOwned has bit i set for slot i+1, and a negative Ammo marks a weapon that
    /// uses none.
    /// </summary>
    public struct CoreHudState
    {
        public int Health;
        public int Armour;
        public int Ammo;
        public int AmmoKind;
        public int Weapon;
        public int WeaponsOwned;
        public int WeaponSlots;
        public bool KeyRed;
        public bool KeyAmber;
        public int KeySlots;
        public bool MessageSlot;
        public int MessageLines;
    }
}
