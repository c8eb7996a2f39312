namespace InternetCafeIdle
{
    /// <summary>
    /// Builds localization keys for bubbles, upgrades and skills. Every key starts with
    /// "syvetra." and uses a lowercase suffix from the switches below.
    /// </summary>
    internal static class SyveTraNames
    {
        public static string GetBubbleKey(SyveTraBubbleType type)
        {
            return "syvetra.bubble." + GetBubbleSuffix(type);
        }

        public static string GetUpgradeKey(SyveTraBubbleType type)
        {
            return "syvetra.upgrade." + GetBubbleSuffix(type);
        }

        public static string GetSkillNameKey(SyveTraSkillId id)
        {
            return "syvetra.skill." + GetSkillSuffix(id) + ".name";
        }

        public static string GetSkillEffectKey(SyveTraSkillId id)
        {
            return "syvetra.skill." + GetSkillSuffix(id) + ".effect";
        }

        public static string GetSkillDescriptionKey(SyveTraSkillId id)
        {
            return "syvetra.skill." + GetSkillSuffix(id) + ".description";
        }

        private static string GetBubbleSuffix(SyveTraBubbleType type)
        {
            switch (type)
            {
                case SyveTraBubbleType.Copper: return "copper";
                case SyveTraBubbleType.Silver: return "silver";
                case SyveTraBubbleType.Gold: return "gold";
                case SyveTraBubbleType.Platinum: return "platinum";
                case SyveTraBubbleType.Emerald: return "emerald";
                // Any type without its own case, Vellanex included, falls back to "vellanex". A new
                // enum value needs a case here or it will share Vellanex's text.
                default: return "vellanex";
            }
        }

        private static string GetSkillSuffix(SyveTraSkillId id)
        {
            switch (id)
            {
                case SyveTraSkillId.WideHook: return "wide_hook";
                case SyveTraSkillId.ChainPop: return "chain_pop";
                case SyveTraSkillId.QuickBubbles: return "quick_bubbles";
                case SyveTraSkillId.GoldenTouch: return "golden_touch";
                case SyveTraSkillId.Bargain: return "bargain";
                case SyveTraSkillId.IncomeLimit: return "income_limit";
                // Any skill id without its own case reads as "deep_breath", so new skills need a
                // case here.
                default: return "deep_breath";
            }
        }
    }
}
