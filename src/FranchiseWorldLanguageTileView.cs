/*
 * Renders one language tile from the simulation on each Render call. It reads whether the language
 * is translated and whether every covered market is locked, derives a visual state (0 locked, 1
 * buyable, 2 translated), and updates the buy button on every call. Sprite, alpha, icons, name and
 * tooltips are rewritten only when the visual state or the summed seat room changed, or when force
 * is set. Initialize must run first; until then Language is -1 and Render returns at once.
 */
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// One language tile. It is raised until the language is translated, then sunken
    /// with a check. It is dimmed and padlocked while every market of the language is
    /// locked. It shows the language's own name in its own font, as the settings menu
    /// lists it, plus the price. The markets it covers are listed in the tooltip. The
    /// view reads its language from the simulation on each render. Buying is handled
    /// by the controller.
    /// </summary>
    public sealed class FranchiseWorldLanguageTileView : MonoBehaviour
    {
        /// <summary>The language series (FranchiseWorldCatalog.Languages) this tile belongs to.</summary>
        public int Language { get; private set; } = -1;

        [SerializeField]
        [Tooltip("Tile background (raised until translated, then sunken).")]
        private Image background;

        [SerializeField]
        [Tooltip("Raised frame sprite.")]
        private Sprite raisedSprite;

        [SerializeField]
        [Tooltip("Sunken frame sprite.")]
        private Sprite sunkenSprite;

        [SerializeField]
        [Tooltip("The language name block (dimmed while locked).")]
        private CanvasGroup manual;

        [SerializeField]
        [Tooltip("H3: the language's own name, as the settings menu lists it (same text source, same font handling).")]
        private TMP_Text nameText;

        [SerializeField]
        [Tooltip("Price button.")]
        private FranchiseWorldActionButtonView buyButton;

        [SerializeField]
        [Tooltip("Check once translated.")]
        private GameObject doneCheck;

        [SerializeField]
        [Tooltip("Padlock while every market of the language is locked.")]
        private GameObject lockIcon;

        [SerializeField]
        [Tooltip("The owner's locked stripes while every market of the language is locked.")]
        private GameObject lockedStripe;

        [SerializeField]
        [Tooltip("Tooltip on the tile.")]
        private TooltipTriggerView tooltip;

        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("Manual alpha while locked.")]
        private float lockedAlpha = 0.45f;

        [SerializeField]
        [Tooltip("Short state flash when the manual is bought (P2.2).")]
        private FranchiseWorldFlash stateFlash;

        /// <summary>
        /// Caches of the last drawn visual state and room; int.MinValue never equals a real state,
        /// so the first Render after construction or ForgetText redraws everything.
        /// </summary>
        private int visual = int.MinValue;
        private int tipRoom = int.MinValue;
        /// <summary>
        /// The simulation object and translated flag seen by the previous Render, used to detect
        /// the raised-to-sunken change between two renders of the same simulation.
        /// </summary>
        private FranchiseWorldSim flashSim;
        private bool flashDone;

        public FranchiseWorldActionButtonView BuyButton => buyButton;

        /// <summary>
        /// Sets the language and clears the caches, so the next Render redraws the tile for the new
        /// language.
        /// </summary>
        public void Initialize(int language)
        {
            Language = language;
            ForgetText();
        }

        /// <summary>
        /// Resets the visual cache and the button's text cache; the next Render passes the early
        /// return even without force.
        /// </summary>
        public void ForgetText()
        {
            visual = int.MinValue;
            buyButton?.ForgetText();
        }

        public void Render(FranchiseWorldPanelSource source, bool force)
        {
            if (source == null || Language < 0)
            {
                return;
            }

            int language = Language;
            FranchiseWorldSim sim = source.Sim;
            bool translated = sim.State.Languages[language];
            // Short flash once when the manual turns from raised to sunken (P2.2); the
            // first shown state only arms it.
            if (stateFlash != null && ReferenceEquals(flashSim, sim) && translated && !flashDone)
            {
                stateFlash.Play();
            }

            // Recorded after the check, so the flash plays once: later renders see flashDone
            // already true. A different simulation object only records its state and never flashes
            // on the first render.
            flashSim = sim;
            flashDone = translated;
            // Locked while every market of the language is locked: no button, and the
            // tooltip names the locked research.
            int lockedRegion = LockedRegion(sim, language);
            bool unlocked = lockedRegion < 0;
            // Translated wins over locking: a translated language is state 2 even if all its
            // markets are locked. Untranslated with at least one unlocked market gives 1,
            // otherwise 0.
            int visualState = translated ? 2 : unlocked ? 1 : 0;
            FranchiseWorldButtonState buyState = FranchiseWorldButtonState.Hidden;
            // The button is updated before the cache check on every call, so price and cash state
            // follow the simulation without a forced render.
            if (buyButton != null)
            {
                buyButton.SetAction(FranchiseWorldActionKind.Language, language);
                if (visualState == 1)
                {
                    FranchiseWorldActionCheck check = source.Check(FranchiseWorldActionKind.Language, language);
                    buyState = StateOf(check);
                    // When the check carries no price, the price comes straight from the
                    // simulation.
                    buyButton.RenderPrice(buyState, check.HasPrice ? check.Price : sim.PriceLanguage(language));
                }
                else
                {
                    // Locked and translated tiles hide the button entirely.
                    buyButton.Render(FranchiseWorldButtonState.Hidden, null);
                }
            }

            // Room is part of the cache key because the tooltips show it; a change in seat caps
            // redraws the tile even when the visual state is unchanged.
            int room = Room(sim, language);
            if (visualState == visual && room == tipRoom && !force)
            {
                return;
            }

            visual = visualState;
            tipRoom = room;
            if (background != null)
            {
                background.sprite = translated ? sunkenSprite : raisedSprite;
            }

            if (manual != null)
            {
                manual.alpha = visualState == 0 ? lockedAlpha : 1f;
            }

            SetActive(doneCheck, translated);
            SetActive(lockIcon, visualState == 0);
            SetActive(lockedStripe, visualState == 0);
            if (nameText != null)
            {
                nameText.text = NativeName(language);
            }

            string name = FranchiseWorldText.LanguageNameStandalone(language);
            string markets = MarketList(language);
            if (tooltip != null)
            {
                // One of three bodies: translated shows the room, locked names the research of the
                // lowest locked region, buyable shows the capped hint.
                tooltip.SetTooltipContent(
                    name,
                    translated
                        ? markets + "\n" + Loc.Get("franchiseworld.hq.language.tooltip.translated") + "\n" + Loc.Format("franchiseworld.hq.language.tooltip.room", room)
                        : visualState == 0
                            ? markets + "\n" + Loc.Format("franchiseworld.lock.locked_research", FranchiseWorldText.ResearchName(lockedRegion))
                            : markets + "\n" + Loc.Format("franchiseworld.hq.language.tooltip.capped", 20));
            }

            // The buy tooltip shows the room before and after the purchase.
            if (buyButton != null && visualState == 1)
            {
                // The room after purchase is read from a preview simulation; without a preview the
                // before and after values are equal.
                FranchiseWorldSim preview = source.Preview(FranchiseWorldActionKind.Language, language);
                int after = preview != null ? Room(preview, language) : room;
                buyButton.SetTooltip(
                    Loc.Format("franchiseworld.barrier.fix.language_manual", name),
                    markets + "\n" + Loc.Get("franchiseworld.hq.language.tooltip.fills") + "\n"
                    + Loc.Format("franchiseworld.tip.change", Loc.Get("franchiseworld.country.row.room"), room.ToString(CultureInfo.InvariantCulture), after.ToString(CultureInfo.InvariantCulture)));
            }
        }

        /// <summary>Sum of the seat caps of the covered markets.</summary>
        private static int Room(FranchiseWorldSim sim, int language)
        {
            // Sums CapSeats over the covered markets, for example two markets with caps 10 and 12
            // give 22; no markets give 0.
            System.Collections.Generic.IReadOnlyList<int> markets = FranchiseWorldCatalog.Languages[language].Markets;
            int sum = 0;
            for (int k = 0; k < markets.Count; k++)
            {
                sum += sim.CapSeats(markets[k]);
            }

            return sum;
        }

        /// <summary>
        /// The language's own name as the settings menu lists it, in the primary font
        /// of that language when one is configured. Falls back to the standalone name.
        /// </summary>
        private static string NativeName(int language)
        {
            // Looks up the language code in the localization list, matching case-insensitively,
            // and uses the first entry that matches.
            string code = FranchiseWorldCatalog.Languages[language].Code;
            InternetCafeGameRoot root = InternetCafeGameRoot.HasInstance ? InternetCafeGameRoot.Instance : null;
            LocalizationService localization = root != null ? root.Localization : null;
            if (localization != null)
            {
                System.Collections.Generic.IReadOnlyList<LocalizationLanguageInfo> entries = localization.AvailableLanguages;
                for (int k = 0; k < entries.Count; k++)
                {
                    if (!string.Equals(entries[k].Code, code, System.StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    TMP_FontAsset primary = root.FontConfig != null ? root.FontConfig.GetPrimaryFontAsset(code) : null;
                    if (primary == null)
                    {
                        return entries[k].NativeName;
                    }

                    // The font asset is registered so the rich-text font tag, which refers to it
                    // by name, can resolve it.
                    MaterialReferenceManager.AddFontAsset(primary);
                    return "<font=\"" + primary.name + "\">" + entries[k].NativeName + "</font>";
                }
            }

            // Used when there is no game root, no localization service, or no entry with this
            // code.
            return FranchiseWorldText.LanguageNameStandalone(language);
        }

        /// <summary>
        /// The lowest region index among the covered markets. Returns -1 while any
        /// covered market is unlocked, and 0 when the language covers no market.
        /// </summary>
        private static int LockedRegion(FranchiseWorldSim sim, int language)
        {
            System.Collections.Generic.IReadOnlyList<int> markets = FranchiseWorldCatalog.Languages[language].Markets;
            // Example: covered markets in regions 2 and 1, all locked, give 1. An empty market
            // list leaves int.MaxValue and returns 0, so such a tile counts as locked.
            int lowest = int.MaxValue;
            for (int k = 0; k < markets.Count; k++)
            {
                if (sim.IsUnlocked(markets[k]))
                {
                    return -1;
                }

                lowest = System.Math.Min(lowest, FranchiseWorldCatalog.Markets[markets[k]].RegionIndex);
            }

            return lowest == int.MaxValue ? 0 : lowest;
        }

        private static string MarketList(int language)
        {
            System.Collections.Generic.IReadOnlyList<int> markets = FranchiseWorldCatalog.Languages[language].Markets;
            // Folds the names through the localized join pattern: A, then join(A, B), then
            // join(join(A, B), C); no markets give an empty string.
            string text = string.Empty;
            for (int k = 0; k < markets.Count; k++)
            {
                string name = FranchiseWorldText.MarketName(markets[k]);
                text = text.Length == 0 ? name : Loc.Format("franchiseworld.format.list_join", text, name);
            }

            return text;
        }

        /// <summary>
        /// Ready when the action can be done, CashShort when money is the only thing missing,
        /// Locked for any other reason.
        /// </summary>
        private static FranchiseWorldButtonState StateOf(FranchiseWorldActionCheck check)
        {
            if (check.CanDo)
            {
                return FranchiseWorldButtonState.Ready;
            }

            return check.OnlyMoneyMissing ? FranchiseWorldButtonState.CashShort : FranchiseWorldButtonState.Locked;
        }

        /// <summary>
        /// Skips the SetActive call when the object already has the wanted state.
        /// </summary>
        private static void SetActive(GameObject target, bool active)
        {
            if (target != null && target.activeSelf != active)
            {
                target.SetActive(active);
            }
        }
    }
}
