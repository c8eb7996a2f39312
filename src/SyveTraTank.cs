/*
 * Animates a tank where the run's bubbles rise and wrap, and are popped by pointer sweeps or by
 * guppies swimming to the nearest live one. Bind attaches a service and drops the old bubbles.
 * Tick runs every frame: it syncs pieces with the run's version, then moves and draws bubbles,
 * sweeps the pointer, steers guppies and updates the payout banner. Every pop goes through PopOne,
 * which tells the service, starts the respawn timer and pop frames, and records the run's new
 * version so Sync does not act on it. Positions are in tank space, measured from the top-left
 * corner with y negative downward.
 */
using System.Collections.Generic;
using InternetCafeIdle.Numbers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// The tank: one rising bubble for every bubble the run owns, popped by sweeping the pointer
    /// over them and by awake Guppies. A popped bubble comes back at the bottom after the run's
    /// respawn time. Builds its hierarchy in code under the viewport's left part.
    /// </summary>
    internal sealed class SyveTraTank
    {
        /// <summary>
        /// Scale from the catalog's pixel units to UI units. A 16-pixel bubble is 64 units across,
        /// and a rise of 18 pixels a second becomes 72 units a second.
        /// </summary>
        private const float Px = 4f;
        private const float BubbleSize = 16f * Px;
        private const float GuppySize = 16f * Px;
        private const float RiseSpeed = 18f * Px;
        /// <summary>
        /// Each pop frame lasts 0.06 s, so a theme with five pop frames finishes its pop animation
        /// in 0.3 s.
        /// </summary>
        private const float PopFrameSeconds = 0.06f;
        private const float BannerSeconds = 3f;

        private readonly SyveTraTheme theme;
        private readonly RectTransform root;
        private readonly Vector2 size;
        private readonly TextMeshProUGUI hintLabel;
        private readonly TextMeshProUGUI bannerLabel;
        private readonly List<Bubble> bubbles = new List<Bubble>();
        private readonly List<Image> guppyImages = new List<Image>();
        private readonly List<Vector2> guppyPositions = new List<Vector2>();
        private SyveTraService service;
        /// <summary>
        /// Run and version that Sync last worked from. A null run or a version of -1 makes the next
        /// Sync run.
        /// </summary>
        private SyveTraRun boundRun;
        private int boundVersion = -1;
        /// <summary>
        /// Payout count already shown. A change in the service's count triggers the banner.
        /// </summary>
        private int shownPayoutCount;
        private float bannerRemaining;
        /// <summary>
        /// Tells whether lastPointer holds a valid tank-space point. The sweep segment runs from
        /// that point to the current one.
        /// </summary>
        private bool hasPointer;
        private Vector2 lastPointer;

        private sealed class Bubble
        {
            public SyveTraBubbleType Type;
            public Image Image;
            public Vector2 Position;
            /// <summary>
            /// Seconds until a popped bubble returns; zero or less means live. PopAge counts
            /// seconds since the pop to pick pop frames, and is -1 when no pop is playing.
            /// </summary>
            public float Respawn;
            public float PopAge = -1f;

            public bool IsLive
            {
                get { return Respawn <= 0f; }
            }
        }

        public SyveTraTank(RectTransform parent, Vector2 size, SyveTraTheme theme, Material outlinedMaterial)
        {
            this.theme = theme;
            this.size = size;
            root = SyveTraUi.CreateRect("Tank", parent);
            SyveTraUi.PlaceTopLeft(root, 0f, 0f, size.x, size.y);

            hintLabel = SyveTraUi.CreateText("Hint", root, theme.GameFont, outlinedMaterial, 40f, SyveTraUi.TextSoft, TextAlignmentOptions.Center);
            SyveTraUi.PlaceTopLeft(hintLabel.rectTransform, 0f, 24f, size.x, 56f);

            bannerLabel = SyveTraUi.CreateText("PayoutBanner", root, theme.GameFont, outlinedMaterial, 64f, SyveTraUi.MoneyGreen, TextAlignmentOptions.Center);
            SyveTraUi.PlaceTopLeft(bannerLabel.rectTransform, 0f, size.y * 0.4f, size.x, 96f);
            bannerLabel.gameObject.SetActive(false);
        }

        public void Bind(SyveTraService value)
        {
            service = value;
            boundRun = null;
            boundVersion = -1;
            // Payouts the new service already had count as shown, so binding never raises a banner
            // for an old payout.
            shownPayoutCount = value != null ? value.PayoutCount : 0;
            HidePayoutBanner();
            // Bubbles of the previous run are dropped; Sync builds the new run's bubbles.
            for (int i = 0; i < bubbles.Count; i++)
            {
                Object.Destroy(bubbles[i].Image.gameObject);
            }

            bubbles.Clear();
            Sync();
        }

        public void SetHint(string text)
        {
            SyveTraUi.SetText(hintLabel, text);
        }

        /// <summary>Forgets the last pointer position, so the next sweep starts where the pointer is.</summary>
        public void ForgetPointer()
        {
            hasPointer = false;
        }

        public void HidePayoutBanner()
        {
            bannerRemaining = 0f;
            bannerLabel.gameObject.SetActive(false);
        }

        public void Tick(float delta, Camera eventCamera)
        {
            if (service == null)
            {
                return;
            }

            // Sync runs first, so bubbles bought since the last frame already move and can be
            // popped this frame.
            Sync();
            SyveTraRun run = service.Run;
            for (int i = 0; i < bubbles.Count; i++)
            {
                Bubble bubble = bubbles[i];
                // A popped bubble waits out its timer. When the timer ends it reappears just below
                // the bottom edge at a random x; in a 400-wide tank that is somewhere from 64 to
                // 336.
                if (bubble.Respawn > 0f)
                {
                    bubble.Respawn -= delta;
                    if (bubble.Respawn <= 0f)
                    {
                        bubble.Respawn = 0f;
                        bubble.Position = new Vector2(Random.Range(BubbleSize, size.x - BubbleSize), -size.y - BubbleSize);
                    }
                }
                else
                {
                    // Live bubbles rise and come back in at the bottom after leaving the top.
                    bubble.Position.y += RiseSpeed * delta;
                    // The wrap waits until the centre is a full bubble above the top edge, so the
                    // bubble is out of view before it jumps to one bubble below the bottom.
                    if (bubble.Position.y > BubbleSize)
                    {
                        bubble.Position.y = -size.y - BubbleSize;
                    }
                }

                // The pop clock runs only after a pop; Draw sets it back to -1 once the bubble is
                // live again.
                if (bubble.PopAge >= 0f)
                {
                    bubble.PopAge += delta;
                }

                Draw(bubble);
            }

            SweepPointer(run, eventCamera);
            TickGuppies(run, delta);

            // A new payout shows its reward for BannerSeconds only when a reward was granted. In
            // the frame a payout is noticed, an older banner's countdown does not advance.
            if (service.PayoutCount != shownPayoutCount)
            {
                shownPayoutCount = service.PayoutCount;
                if (service.LastPayout.RewardGranted)
                {
                    SyveTraUi.SetText(bannerLabel, "+" + BigDoubleFormatter.FormatMoney(service.LastPayout.Reward));
                    bannerLabel.gameObject.SetActive(true);
                    bannerRemaining = BannerSeconds;
                }
            }
            else if (bannerRemaining > 0f)
            {
                bannerRemaining -= delta;
                if (bannerRemaining <= 0f)
                {
                    HidePayoutBanner();
                }
            }
        }

        /// <summary>Adds a bubble for every bubble bought since the last look at the run.</summary>
        private void Sync()
        {
            SyveTraRun run = service != null ? service.Run : null;
            // Nothing to do without a run, or when the same run object is still at the version
            // last seen. A different run object or a changed version triggers the pass below.
            if (run == null || (ReferenceEquals(run, boundRun) && run.Version == boundVersion))
            {
                return;
            }

            boundRun = run;
            boundVersion = run.Version;
            // For each bubble type, count the pieces already shown and create only the missing
            // ones.
            for (int type = 0; type < SyveTraCatalog.BubbleTypeCount; type++)
            {
                SyveTraBubbleType bubbleType = (SyveTraBubbleType)type;
                int shown = 0;
                for (int i = 0; i < bubbles.Count; i++)
                {
                    if (bubbles[i].Type == bubbleType)
                    {
                        shown++;
                    }
                }

                for (int i = shown; i < run.GetCount(bubbleType); i++)
                {
                    Image image = CreatePiece("Bubble", theme.GetBubbleSprite(bubbleType), BubbleSize);
                    Bubble bubble = new Bubble { Type = bubbleType, Image = image };
                    // New bubbles start at a random spot inside the tank, one bubble size in from
                    // every edge, rather than at the bottom.
                    bubble.Position = new Vector2(Random.Range(BubbleSize, size.x - BubbleSize), Random.Range(-size.y + BubbleSize, -BubbleSize));
                    bubbles.Add(bubble);
                    Draw(bubble);
                }
            }

            // Guppy images are only added, never removed. New ones start at the tank's centre, and
            // any beyond the run's guppy count are hidden.
            while (guppyImages.Count < run.GuppyCount)
            {
                Image image = CreatePiece("Guppy", theme.GetGuppySprite(0), GuppySize);
                guppyImages.Add(image);
                guppyPositions.Add(new Vector2(size.x * 0.5f, -size.y * 0.5f));
            }

            for (int i = 0; i < guppyImages.Count; i++)
            {
                guppyImages[i].gameObject.SetActive(i < run.GuppyCount);
            }
        }

        /// <summary>
        /// Pops every live bubble within the hook radius of the pointer's path since the last
        /// frame. A pointer outside the tank breaks the path.
        /// </summary>
        private void SweepPointer(SyveTraRun run, Camera eventCamera)
        {
            Vector2 screen;
            Vector2 local;
            if (!SyveTraPointer.TryGetScreenPosition(out screen)
                || !RectTransformUtility.ScreenPointToLocalPointInRectangle(root, screen, eventCamera, out local)
                || !root.rect.Contains(local))
            {
                hasPointer = false;
                return;
            }

            // Positions are measured from the tank's top-left corner, y going down as negative.
            Vector2 point = local - new Vector2(root.rect.xMin, root.rect.yMax);
            // Without a valid previous point the segment has zero length, so the first frame tests
            // only the current point.
            Vector2 from = hasPointer ? lastPointer : point;
            lastPointer = point;
            hasPointer = true;
            // A bubble is hit when the path passes within its radius plus the hook radius. With a
            // hook radius of 2 that is 32 + 8 = 40 units.
            float reach = BubbleSize * 0.5f + run.HookRadius * Px;
            for (int i = 0; i < bubbles.Count; i++)
            {
                Bubble bubble = bubbles[i];
                // Only live bubbles are tested. A bubble taken by a chain pop earlier in this loop
                // already has its respawn timer set, so with a positive respawn time it is not
                // popped again.
                if (bubble.IsLive && DistanceToSegment(bubble.Position, from, point) <= reach)
                {
                    Pop(run, bubble);
                }
            }
        }

        private void TickGuppies(SyveTraRun run, float delta)
        {
            IReadOnlyList<SyveTraGuppy> guppies = run.Guppies;
            for (int i = 0; i < guppies.Count && i < guppyImages.Count; i++)
            {
                SyveTraGuppy guppy = guppies[i];
                guppy.Tick(delta);
                Image image = guppyImages[i];
                // A sleeping guppy shows its sleep sprite and neither moves nor pops.
                if (guppy.IsAsleep)
                {
                    SyveTraUi.SetSprite(image, theme.GuppySleepSprite);
                    continue;
                }

                int frames = theme.GuppyFrameCount;
                // Swim frames cycle at eight per second of unscaled time. At 1.3 s with four
                // frames, floor(10.4) = 10 and 10 % 4 gives frame 2.
                SyveTraUi.SetSprite(image, theme.GetGuppySprite(frames > 0 ? Mathf.FloorToInt(Time.unscaledTime * 8f) % frames : 0));
                // Each guppy heads for the live bubble nearest to it. With none live, it stays
                // where it is.
                Bubble target = FindNearestLive(guppyPositions[i], null);
                if (target == null)
                {
                    continue;
                }

                Vector2 offset = target.Position - guppyPositions[i];
                float step = SyveTraCatalog.GuppySwimSpeedPixels * Px * delta;
                // The guppy moves at most one step toward the target and lands on it exactly when
                // closer than a step, so it never overshoots.
                Vector2 position = offset.magnitude <= step ? target.Position : guppyPositions[i] + offset.normalized * step;
                guppyPositions[i] = position;
                image.rectTransform.anchoredPosition = position;
                // Coming within the catalog's pop reach plus the bubble's radius pops the target.
                // The guppy registers one pop even when a chain pop also takes a second bubble.
                if (Vector2.Distance(position, target.Position) <= SyveTraCatalog.GuppyPopReachPixels * Px + BubbleSize * 0.5f)
                {
                    Pop(run, target);
                    guppy.RegisterPop();
                }
            }
        }

        /// <summary>Pops one bubble through the service; the chain pop may take the nearest live one with it.</summary>
        private void Pop(SyveTraRun run, Bubble bubble)
        {
            PopOne(bubble);
            // The chain chance is compared with a fresh Random.value, from 0 to 1. A chain takes
            // at most one more bubble, the nearest live one other than the one just popped.
            if (run.ChainPopChance > 0f && Random.value < run.ChainPopChance)
            {
                Bubble next = FindNearestLive(bubble.Position, bubble);
                if (next != null)
                {
                    PopOne(next);
                }
            }
        }

        private void PopOne(Bubble bubble)
        {
            service.RegisterPop(bubble.Type);
            // The respawn time is read from the run at pop time, so a change to it reaches later
            // pops and not bubbles already waiting.
            bubble.Respawn = service.Run.RespawnSeconds;
            bubble.PopAge = 0f;
            SyveTraAudio.Play(theme.GetRandomPopClip(), theme.PopVolume);
            // The run's version moved with the pop; nothing new was bought.
            boundVersion = service.Run.Version;
            Draw(bubble);
        }

        private Bubble FindNearestLive(Vector2 position, Bubble except)
        {
            Bubble best = null;
            float bestDistance = float.MaxValue;
            for (int i = 0; i < bubbles.Count; i++)
            {
                Bubble bubble = bubbles[i];
                // Squared distances rank the same as true distances without a square root. The
                // except bubble is skipped so a chain pop cannot pick the bubble it started from.
                float distance = (bubble.Position - position).sqrMagnitude;
                if (bubble != except && bubble.IsLive && distance < bestDistance)
                {
                    best = bubble;
                    bestDistance = distance;
                }
            }

            return best;
        }

        /// <summary>A live bubble shows its sprite; a popped one plays the pop frames, then hides until it respawns.</summary>
        private void Draw(Bubble bubble)
        {
            Image image = bubble.Image;
            image.rectTransform.anchoredPosition = bubble.Position;
            if (bubble.IsLive)
            {
                bubble.PopAge = -1f;
                SyveTraUi.SetSprite(image, theme.GetBubbleSprite(bubble.Type));
                SyveTraUi.SetActive(image, true);
                return;
            }

            // The frame index is the number of whole pop-frame steps since the pop; a PopAge of
            // 0.13 gives frame 2. Past the last frame, or with no pop playing, the image hides
            // until respawn.
            int frame = Mathf.FloorToInt(bubble.PopAge / PopFrameSeconds);
            bool popping = bubble.PopAge >= 0f && frame < theme.PopFrameCount;
            if (popping)
            {
                SyveTraUi.SetSprite(image, theme.GetPopFrameSprite(frame));
            }

            SyveTraUi.SetActive(image, popping);
        }

        /// <summary>Pieces hang from the tank's top-left corner and are centred on their position.</summary>
        private Image CreatePiece(string name, Sprite sprite, float pieceSize)
        {
            Image image = SyveTraUi.CreateImage(name, root, sprite, Color.white, false);
            RectTransform rect = image.rectTransform;
            // Anchoring at the top-left corner with a centred pivot makes anchoredPosition equal
            // the piece's centre in tank space.
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(pieceSize, pieceSize);
            return image;
        }

        private static float DistanceToSegment(Vector2 point, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float lengthSquared = ab.sqrMagnitude;
            // Projects the point onto segment ab, clamped to its ends; a zero-length segment uses
            // point a. For a (0,0), b (10,0) and point (5,3): t is 0.5 and the distance is 3.
            float t = lengthSquared > 0f ? Mathf.Clamp01(Vector2.Dot(point - a, ab) / lengthSquared) : 0f;
            return Vector2.Distance(point, a + ab * t);
        }
    }
}
