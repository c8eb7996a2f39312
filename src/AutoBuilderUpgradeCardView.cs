using System;
using InternetCafeIdle.Numbers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    // One of the two mid-window upgrade cards (FranchiseFundTransferCardView
    // style, glow affordability). Level readout, buy button with its cost label,
    // and a small note line under the card for the effect or the maxed state.
    // All text from the service values, none hardcoded.
    public sealed class AutoBuilderUpgradeCardView : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Level caption, for example Lv 2/8.")]
        private TMP_Text levelText;

        [SerializeField]
        [Tooltip("Segmented bar showing the level.")]
        private Win98SegmentedProgressBar levelBar;

        [SerializeField]
        [Tooltip("Button that buys the next level with main cash.")]
        private Button buyButton;

        [SerializeField]
        [Tooltip("Buy button label: the cost, or Max.")]
        private TMP_Text buyLabel;

        [SerializeField]
        [Tooltip("Tooltip trigger on the buy button: what the upgrade does and its next step (Defrag card precedent).")]
        private TooltipTriggerView buyTooltip;

        [SerializeField]
        [Tooltip("Small line under the bar: the next level's effect, or the current one at max.")]
        private TMP_Text noteText;

        [SerializeField]
        [Tooltip("His price-button marker (UpgradeAvailableGlow with the UpgradeAvailable arrows, as on the Franchise price buttons), shown while the next level is affordable.")]
        private GameObject affordableGlow;

        [SerializeField]
        [Tooltip("Buy label colour while affordable.")]
        private Color priceColor = Color.black;

        [SerializeField]
        [Tooltip("Buy label colour while the main wallet is short.")]
        private Color shortColor = new Color32(176, 0, 0, 255);

        [SerializeField]
        [Tooltip("Buy label colour at max level.")]
        private Color maxColor = new Color32(128, 128, 128, 255);

        [Header("Feedback")]
        [SerializeField]
        [Tooltip("Blinks the level caption when a level is bought.")]
        private FranchiseWorldFlash levelFlash;

        [SerializeField]
        [Tooltip("Blinks the next-level line when a level is bought.")]
        private FranchiseWorldFlash noteFlash;

        [SerializeField]
        [Tooltip("Blinks the red price when the disabled buy button is clicked (not enough money).")]
        private FranchiseWorldFlash refusedFlash;

        [SerializeField]
        [Min(0.05f)]
        [Tooltip("Seconds the level bar takes to sweep to a newly bought level (it fills segment by segment; unscaled).")]
        private float levelSweepSeconds = 0.3f;

        private Action purchase;
        private int shownLevel = -1;
        private int shownMaxLevel = -1;
        private float sweepTime = -1f;
        private ButtonClickSfx buyClickSfx;
        private AutoBuilderPointerRelay buyRelay;
        private float sweepFrom;
        private float sweepTo;

        /// <summary>
        /// Safe to call again: the listener is removed before being added, so one click never buys
        /// twice.
        /// </summary>
        public void Initialize(Action onPurchase)
        {
            purchase = onPurchase;
            if (buyButton != null)
            {
                buyButton.onClick.RemoveListener(HandleBuyClicked);
                buyButton.onClick.AddListener(HandleBuyClicked);
                // Attach the click sfx player at init, the credits menu
                // precedent, so the buy button plays the window's click sounds.
                buyClickSfx = ButtonClickSfx.Ensure(buyButton);

                // The disabled buy button emits no pointer events, so a click
                // while short of cash was dead air. Catch the press on a relay
                // child (outside the interactable button) and blink the red
                // price. One-time add guards Initialize re-runs.
                if (buyRelay == null)
                {
                    buyRelay = AutoBuilderPointerRelay.Ensure(buyButton);
                    buyRelay.BlockedClick += HandleBuyRefused;
                }
            }

            // Update only runs while a level sweep is live, so the card starts idle until a
            // purchase turns it on.
            enabled = false;
        }

        public void Render(int level, int maxLevel, BigDouble nextCost, bool canBuy, string note)
        {
            // canBuy is ignored on a maxed card, so neither the glow nor a clickable button ever
            // appears at max.
            bool maxed = level >= maxLevel;
            bool showAffordable = canBuy && !maxed;
            // Bought-through detection for the feedback: the same card with a higher
            // level than last time. The first Render (begin card) is not a purchase.
            bool rose = shownLevel >= 0 && maxLevel == shownMaxLevel && level > shownLevel && gameObject.activeInHierarchy;

            if (levelText != null)
            {
                levelText.text = Loc.Format("autobuilder.upgrade.level", RegionalFormat.FormatInteger(level, true, null), RegionalFormat.FormatInteger(maxLevel, true, null));
            }

            if (levelBar != null)
            {
                // The bar is discrete (segments), so keep its math and soften the
                // single per-bar step into a sweep the same frames the text flash
                // runs. While the sweep is live, the drawn value is the sweep's.
                float target = maxLevel > 0 ? (float)level / maxLevel : 0f;
                // Example: going from level 2 to 3 of 8 sweeps 0.25 to 0.375. A maxLevel of 0
                // draws an empty bar instead of dividing by zero.
                if (rose)
                {
                    // rose requires maxLevel == shownMaxLevel, so both ends of the sweep share one
                    // denominator.
                    sweepFrom = shownMaxLevel > 0 ? (float)shownLevel / shownMaxLevel : 0f;
                    sweepTo = target;
                    sweepTime = 0f;
                    levelBar.SetNormalizedValue(sweepFrom);
                    // Turning the component on is what starts the per-frame Update ticks.
                    enabled = true;
                }
                else if (sweepTime < 0f)
                {
                    // No sweep is running, so a plain re-render jumps straight to the level.
                    levelBar.SetNormalizedValue(target);
                }
                else
                {
                    // Target moved mid-sweep (a further level): chase the new value
                    // from wherever the bar already is, no restart.
                    sweepTo = target;
                }
            }

            // A changed maxLevel, an inactive card or the very first Render never count as a
            // purchase, so none of them flash.
            if (rose)
            {
                PlayFlash(levelFlash);
                PlayFlash(noteFlash);
            }

            // This must come after the rose check and the sweep setup, which compare against the
            // previous values.
            shownLevel = level;
            shownMaxLevel = maxLevel;

            if (buyLabel != null)
            {
                buyLabel.text = maxed
                    ? Loc.Get("autobuilder.upgrade.max")
                    : BigDoubleFormatter.FormatMoneyCost(nextCost);
                // Grey for max wins first, then black while affordable, else red for short of
                // money.
                buyLabel.color = maxed ? maxColor : (canBuy ? priceColor : shortColor);
            }

            if (buyButton != null)
            {
                // Only an affordable next level is clickable; a click while short
                // of money lands on the relay instead.
                buyButton.interactable = showAffordable;
            }

            SetActive(affordableGlow, showAffordable);

            if (noteText != null)
            {
                noteText.text = note ?? string.Empty;
            }
        }

        // Hover/long-press tooltip for the buy button (what the upgrade does and
        // its next step), via the trigger the window wired to it.
        public void SetTooltip(string title, string body)
        {
            if (buyTooltip != null)
            {
                buyTooltip.SetTooltipContent(title, body);
            }
        }

        private void OnDestroy()
        {
            if (buyButton != null)
            {
                buyButton.onClick.RemoveListener(HandleBuyClicked);
            }

            if (buyRelay != null)
            {
                buyRelay.BlockedClick -= HandleBuyRefused;
            }
        }

        // Finishes the level sweep: the bar eases from the pre-buy level to the
        // new one over levelSweepSeconds, then stops paying for per-frame ticks.
        private void Update()
        {
            // This covers being enabled with no sweep pending, or with no bar to draw on.
            if (sweepTime < 0f || levelBar == null)
            {
                enabled = false;
                return;
            }

            // Unscaled time keeps the sweep at levelSweepSeconds, 0.3 seconds by default, whatever
            // the game speed.
            sweepTime += Time.unscaledDeltaTime;
            // The inspector minimum of 0.05 keeps the divisor above zero.
            float t = Mathf.Clamp01(sweepTime / levelSweepSeconds);
            levelBar.SetNormalizedValue(Mathf.Lerp(sweepFrom, sweepTo, t));
            if (t >= 1f)
            {
                sweepTime = -1f;
                enabled = false;
            }
        }

        private void OnDisable()
        {
            // A card hidden mid-sweep (window closed) restores the committed
            // level so it never shows the sweep's in-between value after being
            // re-enabled.
            if (sweepTime >= 0f && levelBar != null)
            {
                levelBar.SetNormalizedValue(sweepTo);
            }

            // Always cleared, so the next Render draws the target level directly.
            sweepTime = -1f;
        }

        // A click the disabled button swallowed: not enough money, so blink the
        // red price the same way CafeCashField blinks the wallet. No effect while
        // already flashing, and never from inside a maxed card (its price reads
        // "Max", there is nothing to pay, so nothing to refuse).
        private void HandleBuyRefused()
        {
            // shownLevel is -1 before the first Render, so a press on a card that has not rendered
            // yet does nothing.
            if (shownLevel >= 0 && shownLevel < shownMaxLevel)
            {
                PlayFlash(refusedFlash);
            }
        }

        private static void PlayFlash(FranchiseWorldFlash flash)
        {
            // A flash already running is not restarted by repeated clicks. Flash objects inside an
            // inactive hierarchy are skipped.
            if (flash != null && !flash.IsFlashing && flash.gameObject.activeInHierarchy)
            {
                flash.Play();
            }
        }

        private void HandleBuyClicked()
        {
            if (buyClickSfx != null)
            {
                // The sound is played before purchase runs, because the purchase re-renders the
                // card.
                buyClickSfx.PlayClickSfxBeforeStateChanges();
            }
            if (purchase != null) purchase();
        }

        private static void SetActive(GameObject target, bool active)
        {
            // The activeSelf check skips SetActive calls that would change nothing.
            if (target != null && target.activeSelf != active) target.SetActive(active);
        }
    }
}
