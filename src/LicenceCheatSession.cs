using System;

namespace InternetCafeIdle
{
    // One game's cheat state: which powers are on, whether this match used any,
    // and the trailing buffer of typed letters that the codes are matched against.
    public sealed class LicenceCheatSession
    {
        public LicenceCheatSession(LicenceCheatCodes codes, Func<bool> unlocked = null)
        {
            Codes = codes ?? throw new ArgumentNullException("codes");
            this.unlocked = unlocked ?? IsBookletUnlocked;
            // Sized to the longer code so either code fits at the tail. For STEELCAP and LOADBAY
            // that is 8 letters.
            typed = new char[Math.Max(codes.CodeA.Length, codes.CodeB.Length)];
        }

        public LicenceCheatCodes Codes { get; private set; }
        public bool AOn { get; private set; }
        public bool BOn { get; private set; }
        public bool AnyOn { get { return AOn || BOn; } }
        // Whether any power was on during this match.
        public bool UsedThisMatch { get; private set; }

        public bool Unlocked
        {
            // An exception from the gate counts as locked rather than escaping to the caller.
            get { try { return unlocked(); } catch (Exception) { return false; } }
        }

        public bool IsOn(LicenceCheat cheat)
        {
            // None is never on.
            return cheat == LicenceCheat.A ? AOn : cheat == LicenceCheat.B && BOn;
        }

        // Whether the halved prize has been paid for this match.
        public bool ShowsPrizeHalved { get { return LicenceGamePrizeService.CheatHalvedPrizePaid; } }

        // A whole typed word, case ignored. None on no hit or while locked; on a hit
        // the matching power is toggled.
        public LicenceCheat Submit(string word)
        {
            // The trailing buffer clears on every submit, hit or miss, and even while locked.
            typedCount = 0;
            if (string.IsNullOrEmpty(word) || !Unlocked) return LicenceCheat.None;
            LicenceCheat form = string.Equals(word, Codes.CodeA, StringComparison.OrdinalIgnoreCase)
                ? LicenceCheat.A
                : string.Equals(word, Codes.CodeB, StringComparison.OrdinalIgnoreCase) ? LicenceCheat.B : LicenceCheat.None;
            // A hit toggles, so entering the same code twice switches the power back off.
            if (form != LicenceCheat.None) Set(form, !IsOn(form));
            return form;
        }

        // One typed character: letters slide into the trailing buffer, anything else
        // clears it. The buffer is checked against both codes after each letter.
        // None on no hit or while locked; on a hit the buffer clears and the power
        // is toggled.
        public LicenceCheat Type(char c)
        {
            char letter = char.ToUpperInvariant(c);
            // Any non-letter clears the buffer, so "STEEL CAP" never matches.
            if (letter < 'A' || letter > 'Z') { typedCount = 0; return LicenceCheat.None; }
            if (typedCount == typed.Length)
            {
                // A full buffer drops its oldest letter. With 8 slots holding XSTEELCA, typing P
                // leaves STEELCAP.
                Array.Copy(typed, 1, typed, 0, typed.Length - 1);
                typedCount = typed.Length - 1;
            }
            typed[typedCount++] = letter;
            // Code A is checked first, so if both codes end the buffer at once, A wins.
            LicenceCheat form = EndsWith(Codes.CodeA) ? LicenceCheat.A
                : EndsWith(Codes.CodeB) ? LicenceCheat.B : LicenceCheat.None;
            // A hit while locked leaves the buffer as it stands and toggles nothing.
            if (form == LicenceCheat.None || !Unlocked) return LicenceCheat.None;
            // Cleared so the very next letter cannot match the same code again.
            typedCount = 0;
            Set(form, !IsOn(form));
            return form;
        }

        // The menu screens switch directly, without routing through the code.
        public void Set(LicenceCheat cheat, bool on)
        {
            if (cheat == LicenceCheat.A) AOn = on;
            else if (cheat == LicenceCheat.B) BOn = on;
            // Turning a power off never clears UsedThisMatch; once on during a match, the match
            // stays marked.
            if (on) UsedThisMatch = true;
            Publish();
        }

        public void BeginMatch()
        {
            // Powers still on from before mark the new match as used from its start.
            UsedThisMatch = AnyOn;
            // The halved-prize flag starts each match unpaid.
            LicenceGamePrizeService.CheatHalvedPrizePaid = false;
            Publish();
        }

        // Everything off, and the buffer goes with it.
        public void End()
        {
            AOn = false;
            BOn = false;
            UsedThisMatch = false;
            typedCount = 0;
            LicenceGamePrizeService.CheatHalvedPrizePaid = false;
            Publish();
        }

        /// <summary>
        /// Writes a static shared by every session, so the last session to publish sets the prize
        /// service's flag.
        /// </summary>
        private void Publish() { LicenceGamePrizeService.CheatedMatch = UsedThisMatch; }

        private bool EndsWith(string code)
        {
            int length = code.Length;
            // An empty code never matches, and neither does one longer than the letters typed so
            // far.
            if (length == 0 || length > typedCount) return false;
            for (int i = 0; i < length; i++)
                if (typed[typedCount - length + i] != code[i]) return false;
            return true;
        }

        // The owner gate: the cheat booklet is a researched game feature.
        public static bool IsBookletUnlocked()
        {
            // Locked whenever the game root or its context is not there yet.
            if (!InternetCafeGameRoot.HasInstance || !InternetCafeGameRoot.Instance.HasContext) return false;
            ResearchService research = InternetCafeGameRoot.Instance.Context.Research;
            return research != null && research.IsGameFeatureUnlocked("CheatBooklet");
        }

        private readonly char[] typed;
        private readonly Func<bool> unlocked;
        private int typedCount;
    }
}
