/*
 * Carries a read-only view of manual research state for the UI. The constructor clamps every
 * fractional value into 0..1, so callers can pass raw ratios.
 */
using UnityEngine;

namespace InternetCafeIdle
{
    public readonly struct ManualResearchUiSnapshot
    {
        public float Charge01 { get; }
        public float CursorPosition01 { get; }
        public float SuccessZonePosition01 { get; }
        public float DangerZonePosition01 { get; }
        public bool IsChallengeUnlocked { get; }
        public bool IsDangerZoneActive { get; }

        public ManualResearchUiSnapshot(float charge01, float cursorPosition01, float successZonePosition01, float dangerZonePosition01, bool isChallengeUnlocked, bool isDangerZoneActive)
        {
            // A charge of 1.3 is stored as 1 and -0.2 as 0; the two flags are stored unchanged.
            Charge01 = Mathf.Clamp01(charge01);
            CursorPosition01 = Mathf.Clamp01(cursorPosition01);
            SuccessZonePosition01 = Mathf.Clamp01(successZonePosition01);
            DangerZonePosition01 = Mathf.Clamp01(dangerZonePosition01);
            IsChallengeUnlocked = isChallengeUnlocked;
            IsDangerZoneActive = isDangerZoneActive;
        }
    }
}
