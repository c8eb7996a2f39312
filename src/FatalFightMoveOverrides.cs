/*
 * Adjusts a fighter's move table after it is built. Apply writes per-fighter move data and then
 * calls ApplyBalance, whose retune lines change a field only when it still holds the value the
 * line expects. Each guarded edit goes through Was, which either throws when StrictBalance is set
 * or records the mismatch in the table's StaleBalance list and leaves the field as it is.
 * ThrowOffset stands apart and reads the four parallel offset arrays to give a horizontal offset
 * for a thrower, a victim and a tick.
 */
using System;

namespace InternetCafeIdle
{
    public static class FatalFightMoveOverrides
    {
        /// <summary>
        /// Chip divisor that gatewarden writes onto every move from LightPunch through Special2.
        /// </summary>
        public const int GateWardenNormalChip = 10;

        /// <summary>
        /// Direct overrides run first and the guarded balance lines run last, so each expectation
        /// is checked against the values the overrides wrote. For example, braka's Special1 is set
        /// to 140 damage here, and its balance line then expects 140 and raises it to 150. Ids
        /// named in neither switch leave the table unchanged.
        /// </summary>
        internal static void Apply(string fighterId, FatalFightMoveTable t)
        {
            switch (fighterId)
            {
                case "gatewarden":
                    // gatewarden takes the monk specials and hollin's balance lines, then returns
                    // early, so ApplyBalance never runs with its own id; those hollin guards
                    // therefore see the values Monk just wrote.
                    Monk(t);
                    ApplyBalance("hollin", t);
                    // Walks the enum values from LightPunch through Special2 inclusive, so every
                    // move whose value lies in that range gets divisor 10, overwriting the divisor
                    // that Set copied into both specials just above.
                    for (var m = FatalFightMove.LightPunch; m <= FatalFightMove.Special2; m++)
                        t.Edit(m).ChipDivisor = GateWardenNormalChip;
                    // Set never copies InvulFrames, so invulnerability has to be written
                    // separately once the specials are replaced.
                    t.Edit(FatalFightMove.Special1).InvulFrames = 16;
                    t.WakeUpReversal = FatalFightMove.Special1;
                    return;
                case "hollin": Monk(t); break;
                case "braka":
                    t.Edit(FatalFightMove.HeavyPunch).Damage = 110;
                    t.Edit(FatalFightMove.HeavyKick).Damage = 120;
                    // Unguarded write; braka's balance line later expects 140 here and keeps it at
                    // 140.
                    t.ThrowDamage = 140;
                    Set(t, FatalFightMove.Special1, FatalFightMoveTable.Special(140, FatalFightAttackLevel.Mid, FatalFightKnockdownKind.Launch, 30_000, 35_000));
                    Set(t, FatalFightMove.Special2, FatalFightMoveTable.Special(130, FatalFightAttackLevel.Low, FatalFightKnockdownKind.Ground, 0, 0));
                    break;
                case "iska": t.Edit(FatalFightMove.Special2).Level = FatalFightAttackLevel.High; break;
            }
            ApplyBalance(fighterId, t);
        }

        /// <summary>
        /// Replaces both specials with Mid launching moves and gives Special2 12 invulnerability
        /// frames after the Set, since Set leaves InvulFrames untouched. Shared by hollin and
        /// gatewarden.
        /// </summary>
        private static void Monk(FatalFightMoveTable t)
        {
            Set(t, FatalFightMove.Special1, FatalFightMoveTable.Special(120, FatalFightAttackLevel.Mid, FatalFightKnockdownKind.Launch, 26_000, 40_000));
            Set(t, FatalFightMove.Special2, FatalFightMoveTable.Special(75, FatalFightAttackLevel.Mid, FatalFightKnockdownKind.Launch, 14_000, 60_000));
            t.Edit(FatalFightMove.Special2).InvulFrames = 12;
        }

        /// <summary>
        /// Copies the listed fields of d onto the entry for move with no expectation check.
        /// InvulFrames is not among them, so any earlier invulnerability value survives.
        /// </summary>
        private static void Set(FatalFightMoveTable t, FatalFightMove move, FatalFightMoveData d)
        {
            var m = t.Edit(move);
            m.Damage = d.Damage; m.ChipDivisor = d.ChipDivisor; m.Level = d.Level;
            m.HitAdvantage = d.HitAdvantage; m.BlockAdvantage = d.BlockAdvantage;
            m.HitPushback = d.HitPushback; m.BlockPushback = d.BlockPushback; m.PushbackFrames = d.PushbackFrames;
            m.Knockdown = d.Knockdown; m.LaunchVelX = d.LaunchVelX; m.LaunchVelY = d.LaunchVelY;
        }

        /// <summary>
        /// Among entries that match thrower and victim exactly (ordinal, case-sensitive) and start
        /// at or before tick, this picks the one with the latest start tick; no match gives 0.
        /// Example: braka throwing hollin gives 0 at tick 9, 200_000 at tick 10 and 240_000 from
        /// tick 11 on.
        /// </summary>
        public static int ThrowOffset(string throwerId, string victimId, int tick)
        {
            // -1 marks no match yet. Because the comparison is strict, an entry with the same
            // start tick as the current pick never replaces it, so the earlier entry wins.
            var pick = -1;
            for (var i = 0; i < offsetThrower.Length; i++)
                if (tick >= offsetFromTick[i] && (pick < 0 || offsetFromTick[i] > offsetFromTick[pick])
                    && string.Equals(offsetThrower[i], throwerId, StringComparison.Ordinal)
                    && string.Equals(offsetVictim[i], victimId, StringComparison.Ordinal))
                    pick = i;
            return pick < 0 ? 0 : offsetX[pick];
        }

        // Per-fighter retune. Every edit is expectation-guarded: if its base value went
        // stale the value is left as it is and the mismatch is reported.
        internal static void ApplyBalance(string fighterId, FatalFightMoveTable t)
        {
            // Each line names the value it expects before the change. In non-strict mode a
            // mismatch skips only that line's edit, and the rest of the case still applies.
            switch (fighterId)
            {
                case "cardea":
                    Damage(t, FatalFightMove.LightPunch, 45, 30);
                    OnBlock(t, FatalFightMove.LightPunch, -1, -4);
                    Pushback(t, FatalFightMove.LightPunch, 180_000, 100_000, 240_000, 120_000);
                    Damage(t, FatalFightMove.CrouchLightPunch, 40, 20);
                    OnBlock(t, FatalFightMove.CrouchLightPunch, -1, -4);
                    Pushback(t, FatalFightMove.CrouchLightPunch, 180_000, 100_000, 240_000, 120_000);
                    OnHit(t, FatalFightMove.CrouchLightPunch, 3, 1);
                    Damage(t, FatalFightMove.HeavyPunch, 100, 80);
                    Damage(t, FatalFightMove.CrouchHeavyKick, 100, 62);
                    Damage(t, FatalFightMove.JumpHeavyPunch, 100, 85);
                    Damage(t, FatalFightMove.Special1, 130, 100);
                    OnBlock(t, FatalFightMove.Special1, -8, -4);
                    Damage(t, FatalFightMove.Special2, 130, 105);
                    OnBlock(t, FatalFightMove.Special2, -8, -4);
                    OnBlock(t, FatalFightMove.CrouchHeavyKick, -6, -4);
                    Throw(t, 130, 140);
                    break;
                case "grist":
                    Damage(t, FatalFightMove.LightPunch, 45, 55);
                    Damage(t, FatalFightMove.CrouchLightPunch, 40, 60);
                    OnHit(t, FatalFightMove.CrouchLightPunch, 3, 4);
                    OnBlock(t, FatalFightMove.CrouchLightPunch, -1, 0);
                    Damage(t, FatalFightMove.LightKick, 50, 60);
                    Damage(t, FatalFightMove.HeavyPunch, 100, 115);
                    Damage(t, FatalFightMove.HeavyKick, 110, 125);
                    OnBlock(t, FatalFightMove.HeavyPunch, -5, -2);
                    Damage(t, FatalFightMove.CrouchHeavyKick, 100, 125);
                    OnBlock(t, FatalFightMove.CrouchHeavyKick, -6, -7);
                    Damage(t, FatalFightMove.Special1, 130, 150);
                    OnBlock(t, FatalFightMove.Special1, -8, -4);
                    Damage(t, FatalFightMove.Special2, 130, 160);
                    OnBlock(t, FatalFightMove.Special2, -8, -4);
                    Throw(t, 130, 140);
                    break;
                case "hollin":
                    Damage(t, FatalFightMove.LightKick, 50, 42);
                    OnBlock(t, FatalFightMove.Special1, -8, -11);
                    OnBlock(t, FatalFightMove.Special2, -8, -11);
                    Damage(t, FatalFightMove.CrouchHeavyKick, 100, 135);
                    OnBlock(t, FatalFightMove.CrouchHeavyKick, -6, -9);
                    Damage(t, FatalFightMove.CrouchHeavyPunch, 95, 80);
                    break;
                case "braka":
                    Damage(t, FatalFightMove.CrouchLightPunch, 40, 58);
                    Damage(t, FatalFightMove.Special1, 140, 150);
                    Damage(t, FatalFightMove.Special2, 130, 140);
                    OnBlock(t, FatalFightMove.HeavyPunch, -5, -3);
                    OnBlock(t, FatalFightMove.Special1, -8, -4);
                    OnBlock(t, FatalFightMove.HeavyKick, -6, -3);
                    // From and to are both 140, so this line only confirms the value and reports
                    // it if it differs.
                    Throw(t, 140, 140);
                    break;
                case "tarvo":
                    OnBlock(t, FatalFightMove.CrouchHeavyKick, -6, -9);
                    Damage(t, FatalFightMove.Special2, 130, 120);
                    OnBlock(t, FatalFightMove.Special2, -8, -10);
                    Throw(t, 130, 110);
                    Damage(t, FatalFightMove.CrouchHeavyPunch, 95, 80);
                    Damage(t, FatalFightMove.CrouchLightKick, 40, 32);
                    break;
                case "iska":
                    Damage(t, FatalFightMove.CrouchLightPunch, 40, 58);
                    Damage(t, FatalFightMove.HeavyKick, 110, 100);
                    OnBlock(t, FatalFightMove.HeavyKick, -6, -3);
                    OnBlock(t, FatalFightMove.Special1, -8, -3);
                    Damage(t, FatalFightMove.Special1, 130, 120);
                    OnBlock(t, FatalFightMove.Special2, -8, -5);
                    Throw(t, 130, 140);
                    break;
            }
        }

        private static void Damage(FatalFightMoveTable t, FatalFightMove move, int from, int to)
        {
            var d = t.Edit(move);
            if (Was(t, move + ".Damage", d.Damage, from)) d.Damage = to;
        }

        private static void OnHit(FatalFightMoveTable t, FatalFightMove move, int from, int to)
        {
            var d = t.Edit(move);
            if (Was(t, move + ".HitAdvantage", d.HitAdvantage, from)) d.HitAdvantage = to;
        }

        private static void OnBlock(FatalFightMoveTable t, FatalFightMove move, int from, int to)
        {
            var d = t.Edit(move);
            if (Was(t, move + ".BlockAdvantage", d.BlockAdvantage, from)) d.BlockAdvantage = to;
        }

        private static void Pushback(FatalFightMoveTable t, FatalFightMove move, int hitFrom, int hitTo, int blockFrom, int blockTo)
        {
            var d = t.Edit(move);
            // Both checks run before either write, so a stale pair reports both mismatches, and
            // the two fields change together or not at all.
            var hit = Was(t, move + ".HitPushback", d.HitPushback, hitFrom);
            var block = Was(t, move + ".BlockPushback", d.BlockPushback, blockFrom);
            if (hit && block) { d.HitPushback = hitTo; d.BlockPushback = blockTo; }
        }

        private static void Throw(FatalFightMoveTable t, int from, int to)
        {
            if (Was(t, "ThrowDamage", t.ThrowDamage, from)) t.ThrowDamage = to;
        }

        /// <summary>
        /// Returns true on an exact match. Otherwise it throws InvalidOperationException when
        /// StrictBalance is set, leaving in place any edits already made earlier in that call, or
        /// it appends the message to t.StaleBalance and returns false. The message names
        /// t.Tuning.Id rather than the id passed to ApplyBalance, so gatewarden's run of hollin's
        /// lines reports under the table's own tuning id.
        /// </summary>
        private static bool Was(FatalFightMoveTable t, string field, int value, int expected)
        {
            if (value == expected) return true;
            var message = "FATAL FIGHT balance '" + t.Tuning.Id + "' " + field + " is " + value + ", balance line expects " + expected;
            if (StrictBalance) throw new InvalidOperationException(message);
            t.StaleBalance.Add(message);
            return false;
        }

        /// <summary>
        /// Parallel arrays read together: entry i applies from offsetFromTick[i] onward.
        /// ThrowOffset loops over offsetThrower's length, so all four arrays must stay the same
        /// length.
        /// </summary>
        private static readonly string[] offsetThrower = { "braka", "braka", "braka", "braka" };
        private static readonly string[] offsetVictim = { "hollin", "hollin", "gatewarden", "gatewarden" };
        private static readonly int[] offsetFromTick = { 10, 11, 10, 11 };
        private static readonly int[] offsetX = { 200_000, 240_000, 200_000, 240_000 };

        /// <summary>
        /// False by default, so mismatches are collected rather than thrown. It is read at each
        /// mismatch rather than once per call.
        /// </summary>
        public static bool StrictBalance;
    }
}
