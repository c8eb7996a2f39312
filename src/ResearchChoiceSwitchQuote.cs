/*
 * Describes an offer to switch a research's chosen option, with the target choice, its fee, the
 * switch count so far and the reason a switch would be blocked. Null strings become empty and
 * negative counts become zero. CanSwitch holds only when nothing blocks the switch. IsOffered also
 * holds when the only block is CannotAfford, so an unaffordable switch still counts as offered
 * while other block reasons do not. Blocked builds a quote with no target and a zero fee.
 */
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    public readonly struct ResearchChoiceSwitchQuote
    {
        public string ResearchId { get; }
        public string TargetChoiceId { get; }
        public string TargetChoiceName { get; }
        public BigDouble Fee { get; }
        public int SwitchCount { get; }
        public ResearchChoiceSwitchBlockReason BlockReason { get; }
        public bool CanSwitch => BlockReason == ResearchChoiceSwitchBlockReason.None;
        public bool IsOffered => BlockReason == ResearchChoiceSwitchBlockReason.None ||
                                 BlockReason == ResearchChoiceSwitchBlockReason.CannotAfford;

        public ResearchChoiceSwitchQuote(string researchId, string targetChoiceId, string targetChoiceName, BigDouble fee,
            int switchCount, ResearchChoiceSwitchBlockReason blockReason)
        {
            ResearchId = researchId ?? string.Empty;
            TargetChoiceId = targetChoiceId ?? string.Empty;
            TargetChoiceName = targetChoiceName ?? string.Empty;
            Fee = fee;
            SwitchCount = switchCount < 0 ? 0 : switchCount;
            BlockReason = blockReason;
        }

        public static ResearchChoiceSwitchQuote Blocked(string researchId, ResearchChoiceSwitchBlockReason reason)
        {
            return new ResearchChoiceSwitchQuote(researchId, string.Empty, string.Empty, BigDouble.Zero, 0, reason);
        }
    }
}
