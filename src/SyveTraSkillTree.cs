/*
 * Builds a full-screen skill-tree overlay and animates it each frame while it is open. The
 * constructor lays out a seeded starfield, then dotted chains from each parent skill to its child,
 * then one clickable node per skill, an oxygen readout and a close button, and finally hides the
 * overlay. Bind must supply the service before Open will show anything. Tick and Refresh then
 * share the service's run state: Refresh redraws visibility and colours whenever the run's version
 * changes, and Tick layers star twinkling, node hops, hover scaling and purchase feedback on top
 * of that.
 */
using System;
using System.Collections.Generic;
using InternetCafeIdle.Numbers;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    internal sealed class SyveTraSkillTree
    {
        /// <summary>
        /// Layout unit in canvas pixels: art coordinates, star positions, shake and hop offsets are
        /// all whole multiples of it, so every element stays on a 4-pixel grid.
        /// </summary>
        private const float Px = 4f;
        private const float NodeSize = 104f;
        private const float NodeIconSize = 48f;
        private const float ChainSpacing = 24f;
        /// <summary>
        /// Distance kept free of dots at each end of a chain, so dots do not sit under the node
        /// rings.
        /// </summary>
        private const float ChainClearance = 60f;
        /// <summary>
        /// Length of the grow or shake animation that follows a purchase attempt.
        /// </summary>
        private const float FeedbackSeconds = 0.22f;
        private const int SmallStarCount = 46;
        private const int BigStarCount = 9;

        private const string OwnedKey = "syvetra.skill.owned";
        private const string CostKey = "syvetra.skill.cost";

        private readonly SyveTraTheme theme;
        private readonly SyveTraTooltip tooltip;
        private readonly RectTransform root;
        private readonly Vector2 size;
        private readonly TextMeshProUGUI oxygenLabel;
        private readonly Image closeButton;
        private readonly SyveTraPointerRelay closeRelay;
        private readonly List<Star> stars = new List<Star>();
        private readonly List<Node> nodes = new List<Node>();
        private readonly List<Chain> chains = new List<Chain>();
        private SyveTraService service;
        /// <summary>
        /// Run version last drawn. -1 never equals a real version, so setting it to -1 forces the
        /// next Tick to call Refresh.
        /// </summary>
        private int renderedVersion = -1;
        private float clock;

        public SyveTraSkillTree(RectTransform parent, Vector2 size, SyveTraTheme theme, Material outlinedMaterial, SyveTraTooltip tooltip)
        {
            this.theme = theme;
            this.tooltip = tooltip;
            this.size = size;

            var overlay = SyveTraUi.CreateImage("SkillTree", parent, theme.WhiteSprite, new Color32(9, 18, 30, 255), true);
            root = SyveTraUi.Stretch(overlay.rectTransform);
            // Stars are created first and chains before nodes, so in sibling draw order the nodes
            // render above the chain dots and the dots above the stars.
            BuildStars();

            // Seven skill ids are assumed here and below, matching the seven entries in
            // NodePositions.
            for (int index = 0; index < 7; index++)
            {
                var skill = SyveTraCatalog.GetSkill((SyveTraSkillId)index);
                if (skill.HasParent)
                {
                    chains.Add(BuildChain(skill.Parent, skill.Id));
                }
            }
            for (int index = 0; index < 7; index++)
            {
                nodes.Add(BuildNode((SyveTraSkillId)index));
            }

            var oxygenIcon = SyveTraUi.CreateImage("OxygenIcon", root, theme.OxygenIconSprite, Color.white, false);
            SyveTraUi.PlaceTopLeft(oxygenIcon.rectTransform, 16f, 16f, NodeIconSize, NodeIconSize);
            oxygenLabel = SyveTraUi.CreateText("Oxygen", root, theme.GameFont, outlinedMaterial, 40f, SyveTraUi.TextWhite, TextAlignmentOptions.Left);
            SyveTraUi.PlaceTopLeft(oxygenLabel.rectTransform, 76f, 12f, 480f, 56f);

            closeButton = SyveTraUi.CreateImage("CloseButton", root, theme.CloseButtonSprite, Color.white, true);
            // Placed at size.x - 64 with a 48-wide icon, which leaves the same 16-pixel margin on
            // the right as the oxygen icon has on the left.
            SyveTraUi.PlaceTopLeft(closeButton.rectTransform, size.x - 64f, 16f, NodeIconSize, NodeIconSize);
            closeRelay = closeButton.gameObject.AddComponent<SyveTraPointerRelay>();
            closeRelay.Entered += SyveTraAudio.PlayHover;
            closeRelay.Clicked += eventData =>
            {
                if (eventData.button == PointerEventData.InputButton.Left)
                {
                    SyveTraAudio.PlayClick();
                    Close();
                }
            };

            root.gameObject.SetActive(false);
        }

        public bool IsOpen
        {
            get { return root.gameObject.activeSelf; }
        }

        /// <summary>
        /// Drops the cached version so the new run is always fully redrawn, and closes the overlay
        /// so it cannot stay open over a different run.
        /// </summary>
        public void Bind(SyveTraService runtimeService)
        {
            service = runtimeService;
            renderedVersion = -1;
            Close();
        }

        /// <summary>
        /// Does nothing until a service is bound and the run has unlocked the skill tree.
        /// </summary>
        public void Open()
        {
            if (service == null || !service.Run.IsSkillTreeUnlocked)
            {
                return;
            }

            root.gameObject.SetActive(true);
            // Moves the overlay to the end of its parent's children so it draws above the other
            // UI.
            root.SetAsLastSibling();
            renderedVersion = -1;
            Refresh();
        }

        /// <summary>
        /// Hides the tooltip even when the overlay is already closed, so a tooltip opened from a
        /// node never outlives the tree.
        /// </summary>
        public void Close()
        {
            tooltip.Hide();
            if (root.gameObject.activeSelf)
            {
                root.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Runs only while the overlay is open and bound. The clock therefore pauses while the tree
        /// is closed.
        /// </summary>
        public void Tick(float deltaTime)
        {
            if (!IsOpen || service == null)
            {
                return;
            }
            clock += deltaTime;
            if (renderedVersion != service.Run.Version)
            {
                Refresh();
            }
            for (int index = 0; index < stars.Count; index++)
            {
                var star = stars[index];
                // The sine is remapped from -1..1 to 0..1, so each star's alpha swings between
                // 0.25 and 1 at its own speed and phase.
                float twinkle = 0.5f + 0.5f * Mathf.Sin(clock * star.Speed + star.Phase);
                star.Image.color = new Color(1f, 1f, 1f, Mathf.Lerp(0.25f, 1f, twinkle));
            }

            var run = service.Run;
            for (int index = 0; index < nodes.Count; index++)
            {
                var node = nodes[index];
                // Nodes that are not yet revealed are inactive and get no animation.
                if (!node.Ring.gameObject.activeSelf)
                {
                    continue;
                }
                float hop = 0f;
                if (!run.HasSkill(node.Id) && run.CanBuySkill(node.Id))
                {
                    // Rounding the sine gives -1, 0 or 1, so nodes that can be bought step up or
                    // down by whole 4-pixel units rather than gliding. Adding the index keeps the
                    // nodes from hopping in unison.
                    hop = Mathf.Round(Mathf.Sin(clock * 3f + index)) * Px;
                }

                float shake = 0f;
                float scale = node.Relay.IsHovered ? 1.08f : 1f;
                if (node.FeedbackTimer > 0f)
                {
                    node.FeedbackTimer -= deltaTime;
                    // Progress runs from 1 right after the click down to 0. On the frame the timer
                    // crosses zero it clamps to 0, which removes the extra scale or shake, and
                    // after that the branch is skipped.
                    float progress = Mathf.Clamp01(node.FeedbackTimer / FeedbackSeconds);
                    if (node.FeedbackSucceeded)
                    {
                        scale += 0.3f * progress;
                    }
                    else
                    {
                        // Amplitude is 1.5 × progress grid units, so the shake starts at up to ±8
                        // pixels (rounded ±2 × Px) and shrinks to nothing as the timer runs out.
                        shake = Mathf.Round(Mathf.Sin(progress * 42f) * 1.5f * progress) * Px;
                    }
                }
                // The offset is applied to the stored Center each frame rather than added to the
                // current position, so hops and shakes never accumulate drift.
                node.Ring.rectTransform.anchoredPosition = node.Center + new Vector2(shake, hop);
                node.Ring.rectTransform.localScale = new Vector3(scale, scale, 1f);
            }
        }

        /// <summary>
        /// Redraws everything that depends on run state: the oxygen text, which nodes and chains
        /// are revealed, and their colours. It records the version it drew so Tick can skip
        /// redundant redraws.
        /// </summary>
        private void Refresh()
        {
            var run = service.Run;
            renderedVersion = run.Version;
            SyveTraUi.SetText(oxygenLabel, Numbers.BigDoubleFormatter.FormatCompact(run.Oxygen, 2));
            for (int index = 0; index < nodes.Count; index++)
            {
                var node = nodes[index];
                bool owned = run.HasSkill(node.Id);
                bool revealed = owned || run.IsSkillRevealed(node.Id);
                SyveTraUi.SetActive(node.Ring, revealed);
                if (revealed)
                {
                    // Owned nodes get the light-blue ring, buyable nodes white, and revealed but
                    // unaffordable nodes a dimmed grey-blue.
                    var ringColor = owned
                        ? OwnedRingColor
                        : (run.CanBuySkill(node.Id) ? Color.white : new Color(0.72f, 0.78f, 0.86f, 0.85f));
                    SyveTraUi.SetColor(node.Ring, ringColor);
                    SyveTraUi.SetColor(node.Icon, owned || run.CanBuySkill(node.Id)
                        ? Color.white : new Color(1f, 1f, 1f, 0.7f));
                    // Rebuilds an open tooltip so its price colour or owned line follows the new
                    // state without the pointer having to re-enter.
                    if (node.Relay.IsHovered)
                    {
                        ShowNodeTooltip(node);
                    }
                }
            }
            for (int index = 0; index < chains.Count; index++)
            {
                var chain = chains[index];
                bool owned = run.HasSkill(chain.Child);
                // A chain belongs to its child skill: it appears when the child is revealed and
                // switches to filled dots once the child is owned.
                bool revealed = owned || run.IsSkillRevealed(chain.Child);
                for (int dotIndex = 0; dotIndex < chain.Dots.Count; dotIndex++)
                {
                    var dot = chain.Dots[dotIndex];
                    SyveTraUi.SetActive(dot, revealed);
                    if (revealed)
                    {
                        SyveTraUi.SetSprite(dot, owned ? theme.ChainDotFilledSprite : theme.ChainDotSprite);
                        SyveTraUi.SetColor(dot, owned ? OwnedChainColor : OpenChainColor);
                    }
                }
            }
        }

        /// <summary>
        /// Clicks on owned nodes, non-left clicks and clicks before binding are ignored. Otherwise
        /// the purchase result chooses the feedback animation and sound.
        /// </summary>
        private void HandleNodeClicked(Node node, PointerEventData eventData)
        {
            if (service == null || eventData.button != PointerEventData.InputButton.Left || service.Run.HasSkill(node.Id))
            {
                return;
            }
            bool bought = service.TryBuySkill(node.Id);
            node.FeedbackSucceeded = bought;
            node.FeedbackTimer = FeedbackSeconds;
            SyveTraAudio.Play(bought ? theme.PurchaseClip : theme.DeniedClip, 1f);
            // Redraws immediately so the ring colour and tooltip reflect the purchase in the same
            // frame, without waiting for Tick's version check.
            Refresh();
        }

        private void ShowNodeTooltip(Node node)
        {
            var run = service.Run;
            string title = Loc.Get(SyveTraNames.GetSkillNameKey(node.Id));
            string description = Loc.Get(SyveTraNames.GetSkillEffectKey(node.Id)) + "\n" + Loc.Get(SyveTraNames.GetSkillDescriptionKey(node.Id));
            // Owned skills show the owned label in the owned ring colour with no price icon.
            if (run.HasSkill(node.Id))
            {
                tooltip.Show(node.Ring.rectTransform, SyveTraTooltip.Placement.Above,
                    title, description, null, Loc.Get(OwnedKey), OwnedRingColor);
                return;
            }
            BigDouble cost = SyveTraCatalog.GetSkill(node.Id).Cost;
            string priceLine = Loc.Format(CostKey,
                Numbers.BigDoubleFormatter.FormatCompact(run.Oxygen, 2),
                Numbers.BigDoubleFormatter.FormatCompact(cost, 2));
            tooltip.Show(node.Ring.rectTransform, SyveTraTooltip.Placement.Above,
                title, description, theme.OxygenIconSprite, priceLine,
                run.Oxygen >= cost ? SyveTraUi.MoneyGreen : SyveTraUi.PriceRed);
        }

        private void BuildStars()
        {
            // A fixed seed makes the star layout identical every time the tree is built.
            var generator = new System.Random(1998);
            for (int index = 0; index < SmallStarCount + BigStarCount; index++)
            {
                bool big = index >= SmallStarCount;
                var image = SyveTraUi.CreateImage(big ? "StarBig" : "Star", root, big ? theme.StarBigSprite : theme.StarSmallSprite, Color.white, false);
                // Big stars are the last nine created and are 3 units (12 pixels) square. Small
                // stars are 1 unit (4 pixels).
                float units = big ? 3f : 1f;
                // Positions are drawn in grid units with a 2-unit margin. For example, size.x =
                // 1920 gives 480 units, so x falls in 2..478, which places stars between pixels 8
                // and 1912.
                var position = new Vector2(
                    Mathf.Round((float)generator.NextDouble() * (size.x / Px - 4f)) + 2f,
                    Mathf.Round((float)generator.NextDouble() * (size.y / Px - 4f)) + 2f);
                SyveTraUi.PlaceTopLeft(image.rectTransform, position.x * Px, position.y * Px, units * Px, units * Px);
                stars.Add(new Star
                {
                    Image = image,
                    Phase = (float)generator.NextDouble() * 10f,
                    Speed = 0.6f + (float)generator.NextDouble() * 1.6f,
                });
            }
        }

        private Chain BuildChain(SyveTraSkillId parent, SyveTraSkillId child)
        {
            var chain = new Chain { Child = child };
            var parentPosition = ToCanvas(NodePositions[(int)parent]);
            var childPosition = ToCanvas(NodePositions[(int)child]);
            float distance = Vector2.Distance(parentPosition, childPosition);
            // Taking the max with 1 avoids dividing by zero if two nodes share a position.
            var direction = (childPosition - parentPosition) / Mathf.Max(1f, distance);
            // Dots run from 60 to distance - 60 in steps of 24. For example, a distance of 200
            // gives dots at 60, 84, 108 and 132. A chain shorter than 120 gets no dots at all.
            for (float along = ChainClearance; along <= distance - ChainClearance; along += ChainSpacing)
            {
                var dot = SyveTraUi.CreateImage("ChainDot", root, theme.ChainDotSprite, OpenChainColor, false);
                var dotPosition = parentPosition + direction * along;
                // Each dot centre is snapped to the 4-pixel grid and sized 12 by 12.
                SyveTraUi.PlaceCenter(dot.rectTransform,
                    new Vector2(Mathf.Round(dotPosition.x / Px) * Px, Mathf.Round(dotPosition.y / Px) * Px),
                    new Vector2(3f * Px, 3f * Px));
                chain.Dots.Add(dot);
            }
            return chain;
        }

        private Node BuildNode(SyveTraSkillId id)
        {
            var ring = SyveTraUi.CreateImage("Node_" + id.ToString(), root, theme.NodeRingSprite, Color.white, true);
            var center = ToCanvas(NodePositions[(int)id]);
            SyveTraUi.PlaceCenter(ring.rectTransform, center, new Vector2(NodeSize, NodeSize));
            var icon = SyveTraUi.CreateImage("Icon", ring.rectTransform, theme.GetSkillIconSprite(id), Color.white, false);
            icon.rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
            icon.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            icon.rectTransform.anchoredPosition = Vector2.zero;
            icon.rectTransform.sizeDelta = new Vector2(NodeIconSize, NodeIconSize);

            // The relay's handlers capture this node, so hover, exit and click events always refer
            // to the right skill.
            var node = new Node { Id = id, Ring = ring, Icon = icon, Center = center, Relay = ring.gameObject.AddComponent<SyveTraPointerRelay>() };
            node.Relay.Entered += () =>
            {
                SyveTraAudio.PlayHover();
                ShowNodeTooltip(node);
            };
            node.Relay.Exited += tooltip.Hide;
            node.Relay.Clicked += eventData => HandleNodeClicked(node, eventData);
            return node;
        }

        /// <summary>
        /// Scales art pixels by Px and flips y by subtracting from the panel height. For example,
        /// (240, 135) becomes (960, size.y - 540).
        /// </summary>
        private Vector2 ToCanvas(Vector2 artPixelFromTopLeft)
        {
            return new Vector2(artPixelFromTopLeft.x * Px, size.y - artPixelFromTopLeft.y * Px);
        }

        private static readonly Color OwnedRingColor = new Color32(150, 228, 255, 255);
        private static readonly Color OwnedChainColor = new Color32(110, 184, 255, 255);
        private static readonly Color OpenChainColor = new Color32(214, 235, 255, 190);

        /// <summary>
        /// Art-pixel positions indexed by the numeric skill id. There must be one entry for each of
        /// the seven ids used by the builders.
        /// </summary>
        private static readonly Vector2[] NodePositions =
        {
            new Vector2(240f, 135f),
            new Vector2(154f, 135f),
            new Vector2(84f, 78f),
            new Vector2(316f, 76f),
            new Vector2(398f, 44f),
            new Vector2(316f, 196f),
            new Vector2(398f, 228f),
        };

        private sealed class Node
        {
            public SyveTraSkillId Id;
            public Image Ring;
            public Image Icon;
            /// <summary>
            /// Resting position that Tick adds its hop and shake offsets to.
            /// </summary>
            public Vector2 Center;
            public SyveTraPointerRelay Relay;
            /// <summary>
            /// Counts down from FeedbackSeconds after a click. FeedbackSucceeded chooses between
            /// growing and shaking while it is positive.
            /// </summary>
            public float FeedbackTimer;
            public bool FeedbackSucceeded;
        }

        private sealed class Chain
        {
            /// <summary>
            /// Child skill whose revealed and owned state controls this chain's dots.
            /// </summary>
            public SyveTraSkillId Child;
            public readonly List<Image> Dots = new List<Image>();
        }

        private sealed class Star
        {
            public Image Image;
            public float Phase;
            public float Speed;
        }
    }
}
