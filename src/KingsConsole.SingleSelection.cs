using System;

namespace InternetCafeIdle
{
    public sealed partial class KingsConsole
    {
        /// <summary>
        /// One selected object: its portrait and health in the well at the left of the sheet,
        /// the name plate and info slip the screen letters over, its fighting stats, and for the
        /// viewer's own building its production queue.
        /// </summary>
        private void DrawSingle(KingsBlitter b, KingsScene scene, KingsSceneObject o)
        {
            KingsConsoleState st = scene.Console;
            int px = SheetX + 2, py = NameSlotY;
            SnowWell(b, px, py, PortraitSize, PortraitSize - 8);
            SpaceRtsSprite s = PortraitSprite(o);
            // Shrunk by a whole factor until it fits the well.
            int den = Math.Max(1, (Math.Max(s.Width, s.Height) + PortraitSize - 5) / (PortraitSize - 4));
            b.SetClip(px + 1, py + 1, PortraitSize - 2, PortraitSize - 10);
            DrawFit(b, s, px + (PortraitSize - s.Width / den) / 2, py + PortraitSize - 10 - s.Height / den, 1, den, remaps[o.Player]);
            b.ResetClip();
            HealthPips(b, px, py + PortraitSize - 6, PortraitSize, 5, o);

            NamePlate(b);
            InfoSlip(b);

            // Upgrades show as a bonus on the viewer's own soldiers only.
            bool own = o.Player == scene.ViewerPlayer;
            if (o.Type == KingsObjectType.Unit)
            {
                KingsUnitStats u = KingsSimStats.Unit(o.Faction, o.Unit);
                StatChip(b, NameSlotX, StatY, KingsConsoleIcons.StatWeapon, u.Damage, own ? u.WeaponsBonus * st.WeaponsLevel : 0);
                StatChip(b, NameSlotX + 46, StatY, KingsConsoleIcons.StatArmour, u.Armour, own ? st.ArmourLevel : 0);
            }
            else
            {
                KingsBuildingStats k = KingsSimStats.Building(o.Faction, o.Building);
                StatChip(b, NameSlotX, StatY, KingsConsoleIcons.StatWeapon, k.Damage, 0);
                StatChip(b, NameSlotX + 46, StatY, KingsConsoleIcons.StatArmour, k.Armour, own ? st.ArmourLevel : 0);
            }
            StatChip(b, NameSlotX + 92, StatY, KingsConsoleIcons.StatHealth, Math.Max(0, o.Health), 0);

            if (own && o.Type == KingsObjectType.Building && st.QueueCount > 0) DrawQueue(b, st, o);
        }
    }
}
