/*
 * Plays a pooled currency burst in world space. Activate lays out up to two currency groups as
 * sprite pieces; each piece flies from near the burst origin to a random point in an ellipse,
 * settles with bounces and squash, holds, then fades and shrinks. A caller must call Tick with
 * frame time, which advances one shared burst clock; every piece reads that clock, offset by its
 * own random start delay. Each piece's timings and shape are drawn once per activation into a
 * PieceTrajectory. Piece views are created on demand and reused across activations.
 */
using System.Collections.Generic;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// Reusable 3D world FX controller that runs the bubble-free center-to-spread world currency burst.
    /// </summary>
    public sealed class CafeWorldMoneyBillBurst : MonoBehaviour
    {
        /// <summary>
        /// Spacing between the sorting layers handed to pieces. A step of 2 leaves room for each
        /// piece's shadow at the layer and its body one above it.
        /// </summary>
        private const int SortingStep = 2;
        private const int MinimumPieceCount = 1;
        /// <summary>
        /// Hard cap on pieces per burst. With MaximumPiecesPerCurrency at 9 and at most two groups,
        /// both groups together can fill it exactly.
        /// </summary>
        private const int MaximumPieceCount = 18;
        private const int MaximumPiecesPerCurrency = 9;
        /// <summary>
        /// Resting rotations are rounded to multiples of this many degrees, e.g. a target of 11
        /// degrees rests at 12.
        /// </summary>
        private const float RotationSnapDegrees = 4f;
        private const int BodySortingOffset = 1;
        /// <summary>
        /// At the top of a flight the shadow shrinks to this fraction of its grounded scale, and
        /// its alpha drops to MinimumAirShadowAlpha of normal; both ease back to full on landing.
        /// </summary>
        private const float MinimumAirShadowScale = 0.78f;
        private const float MinimumAirShadowAlpha = 0.48f;
        private const float SpriteDepth = 0f;

        /// <summary>
        /// Immutable burst tuning.
        /// </summary>
        public struct Motion
        {
            /// <summary>
            /// Durations are in seconds and distances in the burst's local world units.
            /// </summary>
            public float PopSeconds;
            public float SettleSeconds;
            public float FadeSeconds;
            public float LandingYOffset;
            public float FanStrength;
            public float MaxStartDelaySeconds;
            /// <summary>
            /// The three Manual multipliers apply only when Activate receives isManual true;
            /// otherwise each factor is 1.
            /// </summary>
            public float ManualArcMultiplier;
            public float ManualFlightMultiplier;
            public float ManualScaleMultiplier;
            public float SettleBounceHeight;
            public float SettleSecondaryBounceHeight;
            /// <summary>
            /// Scale a piece reaches at the end of its fade, relative to its normal size; Clamp
            /// keeps it within 0.01 to 1.
            /// </summary>
            public float FadeShrinkScale;
            public float FadeJitterSeconds;
            public float ImpactSquash;
            public float RotationOvershootDegrees;
            public float WobbleDegrees;
            /// <summary>
            /// ArcHeight, FlightSeconds, HoldSeconds, ScaleRange and ImpactSlideDistance are
            /// (minimum, maximum) ranges sampled per piece, while StartJitter and LandingRadius
            /// hold separate horizontal and vertical extents.
            /// </summary>
            public Vector2 StartJitter;
            public Vector2 LandingRadius;
            public Vector2 ArcHeight;
            public Vector2 FlightSeconds;
            public Vector2 HoldSeconds;
            public Vector2 ScaleRange;
            public Vector2 ImpactSlideDistance;
            public Color ShadowColor;
            public Color WarmTint;

            /// <summary>
            /// Mutates this copy in place and returns it, so a Motion passed by value stays
            /// unchanged for the caller. Ranges are sorted first, then the minimum is floored and
            /// the maximum raised to at least the minimum; e.g. ArcHeight (3, -1) becomes (-1, 3),
            /// then (0, 3).
            /// </summary>
            public Motion Clamp()
            {
                PopSeconds = Mathf.Max(0f, PopSeconds);
                SettleSeconds = Mathf.Max(0f, SettleSeconds);
                FadeSeconds = Mathf.Max(0f, FadeSeconds);
                FanStrength = Mathf.Clamp01(FanStrength);
                MaxStartDelaySeconds = Mathf.Max(0f, MaxStartDelaySeconds);
                // Multipliers are floored at 0.01 rather than 0, so a manual burst cannot zero out
                // arc, flight time or scale.
                ManualArcMultiplier = Mathf.Max(0.01f, ManualArcMultiplier);
                ManualFlightMultiplier = Mathf.Max(0.01f, ManualFlightMultiplier);
                ManualScaleMultiplier = Mathf.Max(0.01f, ManualScaleMultiplier);
                SettleBounceHeight = Mathf.Max(0f, SettleBounceHeight);
                SettleSecondaryBounceHeight = Mathf.Max(0f, SettleSecondaryBounceHeight);
                FadeShrinkScale = Mathf.Clamp(FadeShrinkScale, 0.01f, 1f);
                FadeJitterSeconds = Mathf.Max(0f, FadeJitterSeconds);
                ImpactSquash = Mathf.Max(0f, ImpactSquash);
                RotationOvershootDegrees = Mathf.Max(0f, RotationOvershootDegrees);
                WobbleDegrees = Mathf.Max(0f, WobbleDegrees);
                StartJitter.x = Mathf.Max(0f, StartJitter.x);
                StartJitter.y = Mathf.Max(0f, StartJitter.y);
                LandingRadius.x = Mathf.Max(0f, LandingRadius.x);
                LandingRadius.y = Mathf.Max(0f, LandingRadius.y);
                SortRange(ref ArcHeight);
                ArcHeight.x = Mathf.Max(0f, ArcHeight.x);
                ArcHeight.y = Mathf.Max(ArcHeight.x, ArcHeight.y);
                SortRange(ref FlightSeconds);
                // Flight time keeps a 0.01 second floor, so with the positive profile multipliers
                // every piece has a nonzero flight phase.
                FlightSeconds.x = Mathf.Max(0.01f, FlightSeconds.x);
                FlightSeconds.y = Mathf.Max(FlightSeconds.x, FlightSeconds.y);
                SortRange(ref HoldSeconds);
                HoldSeconds.x = Mathf.Max(0f, HoldSeconds.x);
                HoldSeconds.y = Mathf.Max(HoldSeconds.x, HoldSeconds.y);
                SortRange(ref ScaleRange);
                ScaleRange.x = Mathf.Max(0.01f, ScaleRange.x);
                ScaleRange.y = Mathf.Max(ScaleRange.x, ScaleRange.y);
                SortRange(ref ImpactSlideDistance);
                ImpactSlideDistance.x = Mathf.Max(0f, ImpactSlideDistance.x);
                ImpactSlideDistance.y = Mathf.Max(ImpactSlideDistance.x, ImpactSlideDistance.y);
                return this;
            }
        }

        /// <summary>
        /// Pool of piece views reused across activations. Only the first activePieceCount entries
        /// belong to the current burst; the rest are kept hidden.
        /// </summary>
        private readonly List<MoneyPieceView> pieces = new List<MoneyPieceView>();
        /// <summary>
        /// Converts the UI pixel sizes in currency definitions to world units. 0.015 applies until
        /// Initialize or Activate supplies a value, and both floor it at 0.0001.
        /// </summary>
        private float worldUnitsPerUiPixel = 0.015f;
        private Motion currentMotion;
        private int activePieceCount;
        private int sortingOrder;
        private int foregroundSortingOrder;
        /// <summary>
        /// Latest end time among the active pieces, on the same clock as elapsedSeconds; Tick ends
        /// the burst once the clock reaches it.
        /// </summary>
        private float activeUntilSeconds;
        /// <summary>
        /// Shared burst clock in seconds since Activate; each piece compares it against its own
        /// delay.
        /// </summary>
        private float elapsedSeconds;

        /// <summary>
        /// Whether the burst is currently animating.
        /// </summary>
        public bool IsActive { get; private set; }

        /// <summary>
        /// Identity of the burst currently owned by this pooled object.
        /// </summary>
        public int SpawnSequence { get; private set; }

        /// <summary>
        /// Stores shared render settings for future activations. This does not allocate the default pool.
        /// </summary>
        public void Initialize(int targetSortingOrder, float targetWorldUnitsPerUiPixel)
        {
            // Activate overwrites these values again. Initialize therefore sets render defaults
            // and forces the pooled object into its hidden, inactive state.
            sortingOrder = targetSortingOrder;
            worldUnitsPerUiPixel = Mathf.Max(0.0001f, targetWorldUnitsPerUiPixel);
            Deactivate();
        }

        /// <summary>
        /// Starts a pooled composition while preserving the caller's coin-before-cash piece ordering.
        /// </summary>
        internal void Activate(
            CafeWorldCurrencyComposition composition,
            CafeWorldCurrencySpriteCatalog spriteCatalog,
            bool isManual,
            Vector3 worldPosition,
            int spawnSequence,
            int targetSortingOrder,
            int targetForegroundSortingOrder,
            float targetWorldUnitsPerUiPixel,
            Motion motion)
        {
            // An invalid composition or a missing catalog leaves nothing to draw. The object goes
            // back to the pool instead of carrying on with a previous burst.
            if (!composition.IsValid || spriteCatalog == null)
            {
                Deactivate();
                return;
            }

            sortingOrder = targetSortingOrder;
            // Foreground order is raised to at least one SortingStep above the base, so
            // GetPieceSortingOrder always has at least one layer; e.g. base 10 with a requested
            // foreground of 5 becomes 12.
            foregroundSortingOrder = Mathf.Max(targetSortingOrder + SortingStep, targetForegroundSortingOrder);
            worldUnitsPerUiPixel = Mathf.Max(0.0001f, targetWorldUnitsPerUiPixel);
            // Motion is clamped once here and stored, so every later per-piece computation reads
            // validated ranges.
            currentMotion = motion.Clamp();
            // The count is capped at 18 before the pool is grown; a count of 0 or less ends the
            // activation.
            activePieceCount = Mathf.Clamp(composition.TotalPieceCount, 0, MaximumPieceCount);
            if (activePieceCount <= 0)
            {
                Deactivate();
                return;
            }

            // Grows the pool to the requested size before any piece is configured;
            // ConfigureCurrencyGroup also stops at pieces.Count.
            EnsurePieceCapacity(activePieceCount);
            elapsedSeconds = 0f;
            // Reset before the groups are configured because each piece raises it with Mathf.Max.
            // A stale value from an earlier burst would keep this one alive too long.
            activeUntilSeconds = 0f;
            // Assigned before the groups are configured because GetPieceSortingOrder reads it to
            // rotate layer assignment.
            SpawnSequence = spawnSequence;
            IsActive = true;

            // The root is reset to identity rotation and unit scale because piece positions,
            // rotations and scales are local to it.
            Transform burstTransform = transform;
            burstTransform.position = worldPosition;
            burstTransform.localScale = Vector3.one;
            burstTransform.localRotation = Quaternion.identity;

            // Primary pieces fill the pool from index 0, and the secondary group continues where
            // the primary stopped; e.g. 5 primary and 3 secondary pieces use indices 0 to 4 and 5
            // to 7.
            int pieceIndex = 0;
            pieceIndex = ConfigureCurrencyGroup(composition.Primary, pieceIndex, spriteCatalog, isManual);
            if (composition.GroupCount > 1 && composition.Secondary.IsValid)
            {
                pieceIndex = ConfigureCurrencyGroup(composition.Secondary, pieceIndex, spriteCatalog, isManual);
            }

            // The real count can be below TotalPieceCount because each group is capped at
            // MaximumPiecesPerCurrency and by the pool size; e.g. group counts of 12 and 4 yield 9
            // + 4 = 13 pieces.
            activePieceCount = pieceIndex;
            // Pool entries beyond the new count may still show a previous, longer burst, so they
            // are hidden here.
            for (int index = activePieceCount; index < pieces.Count; index++)
            {
                pieces[index].SetVisible(false);
            }

            // If no piece was configured, the root stays inactive while IsActive is true.
            // activeUntilSeconds is then 0, so the next Tick ends the burst.
            gameObject.SetActive(activePieceCount > 0);
        }

        /// <summary>
        /// Advances the current burst by actual elapsed frame time.
        /// </summary>
        public void Tick(float deltaTime)
        {
            // Returns at once after deactivation, so calling it every frame on an idle pooled
            // instance costs nothing.
            if (!IsActive)
            {
                return;
            }

            // Negative frame times are ignored so the clock never runs backward.
            elapsedSeconds += Mathf.Max(0f, deltaTime);
            bool anyVisiblePiece = false;
            // Each piece receives the absolute burst time and subtracts its own delay, so all
            // pieces stay in step with one clock.
            for (int pieceIndex = 0; pieceIndex < activePieceCount; pieceIndex++)
            {
                pieces[pieceIndex].Tick(elapsedSeconds);
                anyVisiblePiece |= pieces[pieceIndex].IsVisible;
            }

            // The second test catches bursts whose pieces have all finished early. Every start
            // delay is at most MaxStartDelaySeconds, so past that point no hidden piece can still
            // be waiting to start. Before it, hidden pieces may simply not have begun.
            if (elapsedSeconds >= activeUntilSeconds || (!anyVisiblePiece && elapsedSeconds > currentMotion.MaxStartDelaySeconds))
            {
                Deactivate();
            }
        }

        /// <summary>
        /// Makes the pooled object inactive, hidden, and available for reuse.
        /// </summary>
        public void Deactivate()
        {
            // Hides every pooled piece, not only the active ones, and resets the clock and end
            // time so the next Activate starts from zero.
            IsActive = false;
            elapsedSeconds = 0f;
            activeUntilSeconds = 0f;
            activePieceCount = 0;
            for (int pieceIndex = 0; pieceIndex < pieces.Count; pieceIndex++)
            {
                pieces[pieceIndex].SetVisible(false);
            }

            gameObject.SetActive(false);
        }

        private int ConfigureCurrencyGroup(
            CafeWorldCurrencyGroup group,
            int firstPieceIndex,
            CafeWorldCurrencySpriteCatalog spriteCatalog,
            bool isManual)
        {
            // Each currency group is capped at 9 pieces. All pieces in a group share one sprite
            // and one visual definition, looked up once by kind.
            int count = Mathf.Clamp(group.Count, 0, MaximumPiecesPerCurrency);
            Sprite sprite = spriteCatalog.GetSprite(group.Kind);
            CafeWorldCurrencyVisualDefinition definition = spriteCatalog.GetDefinition(group.Kind);

            // Advances the shared index until the group count or the end of the pool is reached,
            // whichever comes first. The returned index is where the next group starts.
            for (int pieceOrder = 0; pieceOrder < count && firstPieceIndex < pieces.Count; firstPieceIndex++, pieceOrder++)
            {
                // The burst lasts as long as its slowest piece, because each piece's end time
                // raises activeUntilSeconds.
                activeUntilSeconds = Mathf.Max(
                    activeUntilSeconds,
                    ConfigurePieceForActivation(pieces[firstPieceIndex], firstPieceIndex, definition, sprite, isManual));
            }

            return firstPieceIndex;
        }

        /// <summary>
        /// Draws every random value for one piece once, then scales them by the currency class
        /// profile and the manual multipliers. The result goes to the view, and the method returns
        /// the piece's end time on the burst clock.
        /// </summary>
        private float ConfigurePieceForActivation(
            MoneyPieceView piece,
            int pieceIndex,
            CafeWorldCurrencyVisualDefinition definition,
            Sprite sprite,
            bool isManual)
        {
            CurrencyMotionProfile profile = CurrencyMotionProfile.For(definition.MotionClass);
            // The landing point also yields horizontalBias, reused to pick a slide direction, and
            // scatterDistance, which makes distant landings fly higher and longer.
            Vector2 landing = CalculateRandomLandingPoint(out float horizontalBias, out float scatterDistance);
            // Start points are spread uniformly in a box of plus or minus StartJitter around the
            // burst origin.
            Vector2 start = new Vector2(
                Random.Range(-currentMotion.StartJitter.x, currentMotion.StartJitter.x),
                Random.Range(-currentMotion.StartJitter.y, currentMotion.StartJitter.y));

            float manualArcMultiplier = isManual ? currentMotion.ManualArcMultiplier : 1f;
            // Arc height follows landing distance: 82% comes from scatterDistance and up to 18% is
            // random. E.g. an edge landing (1) with a random 0.5 gives 0.91, near the top of the
            // ArcHeight range.
            float centrePriority = Mathf.Clamp01(scatterDistance * 0.82f + Random.value * 0.18f);
            float arcHeight = Mathf.Lerp(currentMotion.ArcHeight.x, currentMotion.ArcHeight.y, centrePriority)
                              * manualArcMultiplier * profile.ArcMultiplier;
            float manualFlightMultiplier = isManual ? currentMotion.ManualFlightMultiplier : 1f;
            // Flight time uses the same scheme weighted 80/20, so outer pieces also stay airborne
            // longer.
            float flightPriority = Mathf.Clamp01(scatterDistance * 0.8f + Random.value * 0.2f);
            float flightSeconds = Mathf.Lerp(currentMotion.FlightSeconds.x, currentMotion.FlightSeconds.y, flightPriority)
                                  * manualFlightMultiplier * profile.FlightMultiplier;
            float holdSeconds = Random.Range(currentMotion.HoldSeconds.x, currentMotion.HoldSeconds.y);
            // Sampled within [0, MaxStartDelaySeconds], the bound Tick relies on to detect a burst
            // with no visible pieces.
            float delaySeconds = Random.Range(0f, currentMotion.MaxStartDelaySeconds);
            float pieceScale = Random.Range(currentMotion.ScaleRange.x, currentMotion.ScaleRange.y)
                               * (isManual ? currentMotion.ManualScaleMultiplier : 1f)
                               * profile.ScaleMultiplier;
            // The flight turns from a random start angle to impactRotation. That angle overshoots
            // impactBaseRotation by up to RotationOvershootDegrees times the profile factor.
            // Settling then eases back to impactBaseRotation.
            float startRotation = Random.Range(-profile.RotationRangeDegrees, profile.RotationRangeDegrees);
            float impactBaseRotation = Random.Range(-profile.RotationRangeDegrees, profile.RotationRangeDegrees);
            float impactRotation = impactBaseRotation
                                   + Random.Range(-currentMotion.RotationOvershootDegrees, currentMotion.RotationOvershootDegrees)
                                   * profile.RotationImpactMultiplier;
            Vector2 resting = CalculateRestingPoint(start, landing, horizontalBias, profile);
            // Manual bursts get 18% stronger pop overshoot and shadow lift.
            float impactPulseMultiplier = isManual ? 1.18f : 1f;
            // Takes the larger of a bounce-based and a landing-radius-based amplitude, so pieces
            // still flutter when SettleBounceHeight is 0. The profile then scales it; gold bars
            // use 0 and never flutter.
            float flutterAmplitude = Mathf.Max(
                currentMotion.SettleBounceHeight * Random.Range(0.35f, 0.75f),
                currentMotion.LandingRadius.y * Random.Range(0.018f, 0.038f))
                                     * profile.FlutterMultiplier;
            float shadowLiftDistance = Mathf.Max(
                currentMotion.SettleBounceHeight * Random.Range(0.85f, 1.35f),
                currentMotion.LandingRadius.y * Random.Range(0.03f, 0.055f))
                                       * impactPulseMultiplier;
            // Measured from the piece's own start, after its delay: flight, settle and hold in
            // order, plus jitter so pieces do not fade in unison. With clamped motion it never
            // falls before the end of settling.
            float fadeStartSeconds = flightSeconds + currentMotion.SettleSeconds + holdSeconds
                                     + Random.Range(0f, currentMotion.FadeJitterSeconds);

            PieceTrajectory trajectory = new PieceTrajectory
            {
                Start = start,
                Landing = landing,
                Resting = resting,
                ArcHeight = arcHeight,
                DelaySeconds = delaySeconds,
                FlightSeconds = flightSeconds,
                SettleSeconds = currentMotion.SettleSeconds,
                FadeSeconds = currentMotion.FadeSeconds,
                FadeStartSeconds = fadeStartSeconds,
                PopSeconds = currentMotion.PopSeconds,
                StartRotationDegrees = startRotation,
                ImpactRotationDegrees = impactRotation,
                TargetRotationDegrees = impactBaseRotation,
                Scale = pieceScale,
                SettleBounceHeight = currentMotion.SettleBounceHeight * profile.BounceMultiplier,
                SecondaryBounceHeight = currentMotion.SettleSecondaryBounceHeight * profile.BounceMultiplier,
                FadeShrinkScale = currentMotion.FadeShrinkScale,
                ImpactSquash = currentMotion.ImpactSquash * profile.ImpactMultiplier,
                WobbleDegrees = currentMotion.WobbleDegrees * profile.WobbleMultiplier,
                PopOvershootScale = Random.Range(0.035f, 0.065f) * impactPulseMultiplier,
                ImpactPulseScale = Random.Range(0.025f, 0.055f) * profile.ImpactMultiplier,
                FlutterAmplitude = flutterAmplitude,
                FlutterRotationDegrees = currentMotion.WobbleDegrees * Random.Range(0.22f, 0.42f) * profile.FlutterMultiplier,
                FlutterPhase = Random.Range(0f, Mathf.PI * 2f),
                FlutterFrequency = Random.Range(1.15f, 1.85f),
                ShadowLiftDistance = shadowLiftDistance,
                CoinFlipCycles = profile.CoinFlipCycles,
                CoinFlipPhase = Random.Range(0f, Mathf.PI)
            };

            // The sorting order depends on pieceIndex and SpawnSequence, so pieces within a burst,
            // and successive bursts, cycle through the available layers.
            piece.Activate(trajectory, definition, sprite, GetPieceSortingOrder(pieceIndex), worldUnitsPerUiPixel, currentMotion.ShadowColor, currentMotion.WarmTint);
            // EndTimeSeconds includes the delay, which puts it on the same clock as
            // elapsedSeconds.
            return trajectory.EndTimeSeconds;
        }

        /// <summary>
        /// Spreads pieces across layers from sortingOrder up to foregroundSortingOrder -
        /// SortingStep, 2 apart. E.g. base 10 and foreground 16 give (14 - 10) / 2 + 1 = 3 layers
        /// at 10, 12 and 14. With SpawnSequence 4, piece 0 gets (0 + 4) % 3 = 1, so order 12 and
        /// body order 13.
        /// </summary>
        private int GetPieceSortingOrder(int pieceIndex)
        {
            int availableLayerCount = Mathf.Max(1, (Mathf.Max(sortingOrder, foregroundSortingOrder - SortingStep) - sortingOrder) / SortingStep + 1);
            int layerOffset = (pieceIndex + SpawnSequence) % availableLayerCount;
            return sortingOrder + layerOffset * SortingStep;
        }

        /// <summary>
        /// Picks a point inside an ellipse centred at (0, LandingYOffset), with horizontal radius
        /// LandingRadius.x times FanStrength and vertical radius LandingRadius.y. The square root
        /// of a uniform value spreads points evenly by area instead of clustering them at the
        /// centre.
        /// </summary>
        private Vector2 CalculateRandomLandingPoint(out float horizontalBias, out float scatterDistance)
        {
            float angle = Random.Range(0f, Mathf.PI * 2f);
            float normalizedDistance = Mathf.Sqrt(Random.value);
            scatterDistance = normalizedDistance;
            float fanStrength = currentMotion.FanStrength;
            float horizontalLength = currentMotion.LandingRadius.x * fanStrength;
            float x = Mathf.Cos(angle) * horizontalLength * normalizedDistance;
            float y = currentMotion.LandingYOffset + Mathf.Sin(angle) * currentMotion.LandingRadius.y * normalizedDistance;
            // The landing's horizontal position as a fraction of the horizontal radius, e.g.
            // radius 1 and x 0.5 give 0.5. With a near-zero radius it is random in [-1, 1] instead
            // of dividing by almost zero.
            horizontalBias = horizontalLength > 0.0001f
                ? Mathf.Clamp(x / horizontalLength, -1f, 1f)
                : Random.Range(-1f, 1f);
            return new Vector2(x, y);
        }

        /// <summary>
        /// Moves the landing point by a random slide distance so a piece skids after impact. The
        /// horizontal direction blends "away from the start point" (45%) with the landing side from
        /// horizontalBias (55%).
        /// </summary>
        private Vector2 CalculateRestingPoint(Vector2 start, Vector2 landing, float horizontalBias, CurrencyMotionProfile profile)
        {
            float slideDistance = Random.Range(currentMotion.ImpactSlideDistance.x, currentMotion.ImpactSlideDistance.y)
                                  * profile.SlideMultiplier;
            // A zero slide, from the range or the profile's multiplier, leaves the piece where it
            // lands.
            if (slideDistance <= 0f)
            {
                return landing;
            }

            float fallbackDirection = Mathf.Sign(horizontalBias);
            if (Mathf.Approximately(fallbackDirection, 0f))
            {
                fallbackDirection = 1f;
            }

            // When start and landing are within 0.1 units, the flight direction carries little
            // meaning. A direction toward the bias side and slightly downward is used instead.
            Vector2 fromStart = landing - start;
            if (fromStart.sqrMagnitude < 0.01f)
            {
                fromStart = new Vector2(fallbackDirection, -0.2f);
            }

            float horizontalDirection = Mathf.Sign(fromStart.x);
            if (Mathf.Approximately(horizontalDirection, 0f))
            {
                horizontalDirection = fallbackDirection;
            }

            // The vertical part is drawn from -0.42 to 0.1, so slides lean downward. Normalizing
            // removes the length, so slideDistance alone sets how far the piece moves.
            Vector2 direction = new Vector2(
                Mathf.Lerp(horizontalDirection, fallbackDirection, 0.55f) + Random.Range(-0.18f, 0.18f),
                Random.Range(-0.42f, 0.1f)).normalized;
            return landing + direction * slideDistance;
        }

        /// <summary>
        /// Grows the pool only and never removes views. Even for a smaller request it keeps at
        /// least one.
        /// </summary>
        private void EnsurePieceCapacity(int requestedCount)
        {
            int requiredPieces = Mathf.Clamp(requestedCount, MinimumPieceCount, MaximumPieceCount);
            while (pieces.Count < requiredPieces)
            {
                pieces.Add(CreatePieceView(pieces.Count));
            }
        }

        /// <summary>
        /// Builds a piece root under the burst with Shadow and Body children, each holding its own
        /// SpriteRenderer. The renderers start empty and get their sprite, colour and order in
        /// MoneyPieceView.ApplyVisual.
        /// </summary>
        private MoneyPieceView CreatePieceView(int index)
        {
            GameObject pieceObject = new GameObject($"WorldCurrencyPiece_{index}");
            pieceObject.transform.SetParent(transform, false);

            GameObject shadowObject = new GameObject("Shadow");
            shadowObject.transform.SetParent(pieceObject.transform, false);
            SpriteRenderer shadowRenderer = shadowObject.AddComponent<SpriteRenderer>();

            GameObject bodyObject = new GameObject("Body");
            bodyObject.transform.SetParent(pieceObject.transform, false);
            SpriteRenderer bodyRenderer = bodyObject.AddComponent<SpriteRenderer>();

            return new MoneyPieceView(pieceObject, bodyRenderer, shadowRenderer);
        }

        /// <summary>
        /// Per-class multipliers applied on top of Motion, so one tuning set gives coins, stacks
        /// and gold bars different weight.
        /// </summary>
        private readonly struct CurrencyMotionProfile
        {
            public float ArcMultiplier { get; }
            public float FlightMultiplier { get; }
            public float ScaleMultiplier { get; }
            public float RotationRangeDegrees { get; }
            public float RotationImpactMultiplier { get; }
            public float FlutterMultiplier { get; }
            public float CoinFlipCycles { get; }
            public float BounceMultiplier { get; }
            public float ImpactMultiplier { get; }
            public float WobbleMultiplier { get; }
            public float SlideMultiplier { get; }

            private CurrencyMotionProfile(
                float arcMultiplier,
                float flightMultiplier,
                float scaleMultiplier,
                float rotationRangeDegrees,
                float rotationImpactMultiplier,
                float flutterMultiplier,
                float coinFlipCycles,
                float bounceMultiplier,
                float impactMultiplier,
                float wobbleMultiplier,
                float slideMultiplier)
            {
                ArcMultiplier = arcMultiplier;
                FlightMultiplier = flightMultiplier;
                ScaleMultiplier = scaleMultiplier;
                RotationRangeDegrees = rotationRangeDegrees;
                RotationImpactMultiplier = rotationImpactMultiplier;
                FlutterMultiplier = flutterMultiplier;
                CoinFlipCycles = coinFlipCycles;
                BounceMultiplier = bounceMultiplier;
                ImpactMultiplier = impactMultiplier;
                WobbleMultiplier = wobbleMultiplier;
                SlideMultiplier = slideMultiplier;
            }

            /// <summary>
            /// Coins arc highest, rotate most and are the only class with a flip. Stacks and gold
            /// bars fly flatter, bounce less, hit harder and slide less, gold bars most of all. Any
            /// other class gets factors of 1, a 16 degree rotation range and no flip.
            /// </summary>
            public static CurrencyMotionProfile For(CafeWorldCurrencyMotionClass motionClass)
            {
                switch (motionClass)
                {
                    case CafeWorldCurrencyMotionClass.Coin:
                        return new CurrencyMotionProfile(
                            arcMultiplier: 1.08f,
                            flightMultiplier: 1.0f,
                            scaleMultiplier: 0.92f,
                            rotationRangeDegrees: 24f,
                            rotationImpactMultiplier: 1f,
                            flutterMultiplier: 0.18f,
                            coinFlipCycles: 0.5f,
                            bounceMultiplier: 1.08f,
                            impactMultiplier: 0.9f,
                            wobbleMultiplier: 1.05f,
                            slideMultiplier: 0.85f);
                    case CafeWorldCurrencyMotionClass.Stack:
                        return new CurrencyMotionProfile(
                            arcMultiplier: 0.7f,
                            flightMultiplier: 0.96f,
                            scaleMultiplier: 1.0f,
                            rotationRangeDegrees: 8f,
                            rotationImpactMultiplier: 0.65f,
                            flutterMultiplier: 0.1f,
                            coinFlipCycles: 0f,
                            bounceMultiplier: 0.58f,
                            impactMultiplier: 1.14f,
                            wobbleMultiplier: 0.48f,
                            slideMultiplier: 0.54f);
                    case CafeWorldCurrencyMotionClass.GoldBar:
                        return new CurrencyMotionProfile(
                            arcMultiplier: 0.52f,
                            flightMultiplier: 0.92f,
                            scaleMultiplier: 1.0f,
                            rotationRangeDegrees: 5f,
                            rotationImpactMultiplier: 0.42f,
                            flutterMultiplier: 0f,
                            coinFlipCycles: 0f,
                            bounceMultiplier: 0.4f,
                            impactMultiplier: 1.3f,
                            wobbleMultiplier: 0.24f,
                            slideMultiplier: 0.38f);
                    default:
                        return new CurrencyMotionProfile(1f, 1f, 1f, 16f, 1f, 1f, 0f, 1f, 1f, 1f, 1f);
                }
            }
        }

        /// <summary>
        /// Everything one piece needs for its whole animation, fixed at activation. DelaySeconds is
        /// on the burst clock; every other time is relative to the piece's own start.
        /// </summary>
        private struct PieceTrajectory
        {
            public Vector2 Start;
            public Vector2 Landing;
            public Vector2 Resting;
            public float ArcHeight;
            public float DelaySeconds;
            public float FlightSeconds;
            public float SettleSeconds;
            public float FadeSeconds;
            public float FadeStartSeconds;
            public float PopSeconds;
            public float StartRotationDegrees;
            public float ImpactRotationDegrees;
            public float TargetRotationDegrees;
            public float Scale;
            public float SettleBounceHeight;
            public float SecondaryBounceHeight;
            public float FadeShrinkScale;
            public float ImpactSquash;
            public float WobbleDegrees;
            public float PopOvershootScale;
            public float ImpactPulseScale;
            public float FlutterAmplitude;
            public float FlutterRotationDegrees;
            public float FlutterPhase;
            public float FlutterFrequency;
            public float ShadowLiftDistance;
            public float CoinFlipCycles;
            public float CoinFlipPhase;

            /// <summary>
            /// Piece end on the burst clock. With clamped motion FadeStartSeconds already includes
            /// flight and settle, so the fade term is the larger; e.g. delay 0.1, fade start 1.2
            /// and fade 0.3 end at 1.6.
            /// </summary>
            public float EndTimeSeconds => DelaySeconds + Mathf.Max(FlightSeconds + SettleSeconds, FadeStartSeconds + FadeSeconds);
        }

        /// <summary>
        /// One pooled piece: a root transform carrying position, rotation and scale, plus body and
        /// shadow renderers. Activate stores the trajectory and sets up the renderers. Tick then
        /// derives the full pose from burst time alone, so skipped frames cause no drift.
        /// </summary>
        private sealed class MoneyPieceView
        {
            private readonly GameObject gameObject;
            private readonly Transform transform;
            private readonly SpriteRenderer bodyRenderer;
            private readonly SpriteRenderer shadowRenderer;
            private PieceTrajectory trajectory;
            private Color shadowColor;
            private Color warmTint = Color.white;
            /// <summary>
            /// Grounded shadow offset and scale, captured after ApplyRenderer. ApplyShadowDepth
            /// always starts from these, so airborne offsets do not pile up across frames.
            /// </summary>
            private Vector3 shadowBaseLocalPosition = Vector3.zero;
            private Vector3 shadowBaseLocalScale = Vector3.one;

            /// <summary>
            /// A piece counts as visible only while its root is active and its body is not fully
            /// transparent, so a piece at the end of its fade reads as gone.
            /// </summary>
            public bool IsVisible => gameObject != null
                                      && gameObject.activeSelf
                                      && bodyRenderer != null
                                      && bodyRenderer.color.a > 0f;

            public MoneyPieceView(GameObject gameObject, SpriteRenderer bodyRenderer, SpriteRenderer shadowRenderer)
            {
                this.gameObject = gameObject;
                // Null arguments are tolerated; every later use checks the transform or renderer
                // before touching it.
                transform = gameObject != null ? gameObject.transform : null;
                this.bodyRenderer = bodyRenderer;
                this.shadowRenderer = shadowRenderer;
            }

            public void Activate(
                PieceTrajectory trajectory,
                CafeWorldCurrencyVisualDefinition definition,
                Sprite sprite,
                int sortingOrder,
                float worldUnitsPerUiPixel,
                Color targetShadowColor,
                Color targetWarmTint)
            {
                // The colours are stored before ApplyVisual, which tints the shadow renderer with
                // shadowColor. The root is then posed at the start point ahead of the first Tick.
                this.trajectory = trajectory;
                shadowColor = targetShadowColor;
                warmTint = targetWarmTint;
                ApplyVisual(definition, sprite, sortingOrder, worldUnitsPerUiPixel);
                if (transform != null)
                {
                    transform.localPosition = trajectory.Start;
                    transform.localRotation = Quaternion.Euler(0f, 0f, trajectory.StartRotationDegrees);
                    transform.localScale = Vector3.one * Mathf.Max(0.01f, trajectory.Scale);
                }
            }

            /// <summary>
            /// Derives the pose in up to three phases after the delay (flight, settle, rest), then
            /// layers pop-in and fade on top. Before its delay or after its end the piece is
            /// hidden.
            /// </summary>
            public void Tick(float burstElapsedSeconds)
            {
                float pieceElapsedSeconds = burstElapsedSeconds - trajectory.DelaySeconds;
                if (pieceElapsedSeconds < 0f || pieceElapsedSeconds >= trajectory.EndTimeSeconds - trajectory.DelaySeconds)
                {
                    SetVisible(false);
                    return;
                }

                SetVisible(true);
                float alpha = 1f;
                float scale = trajectory.Scale;
                Vector2 scaleMultiplier = Vector2.one * scale;
                float rotationDegrees = trajectory.TargetRotationDegrees;
                Vector2 position = trajectory.Resting;
                float shadowAirProgress = 0f;

                if (pieceElapsedSeconds < trajectory.FlightSeconds)
                {
                    // progress runs from 0 to 1 over the flight. The 4·h·p·(1−p) term is a
                    // parabola that is 0 at both ends and peaks at ArcHeight when p is 0.5.
                    float progress = Mathf.Clamp01(pieceElapsedSeconds / Mathf.Max(0.01f, trajectory.FlightSeconds));
                    // sin(πp) is 0 at launch and landing and 1 mid-flight. It damps flutter at
                    // both ends and also drives shadow depth.
                    float landingFade = Mathf.Sin(progress * Mathf.PI);
                    float arc = 4f * trajectory.ArcHeight * progress * (1f - progress);
                    float flutterPhase = Mathf.Sin(progress * Mathf.PI * 2f * trajectory.FlutterFrequency + trajectory.FlutterPhase) * landingFade;
                    position = Vector2.Lerp(trajectory.Start, trajectory.Landing, progress)
                               + new Vector2(0f, arc);
                    position += new Vector2(
                        flutterPhase * trajectory.FlutterAmplitude * 0.55f,
                        Mathf.Abs(flutterPhase) * trajectory.FlutterAmplitude * 0.35f);
                    rotationDegrees = Mathf.Lerp(
                        trajectory.StartRotationDegrees,
                        trajectory.ImpactRotationDegrees,
                        Smooth(progress)) + flutterPhase * trajectory.FlutterRotationDegrees;
                    shadowAirProgress = landingFade;

                    // Coins narrow to between 45% and 100% of their width to suggest a spin. With
                    // CoinFlipCycles 0.5 the cosine's argument advances by π over the flight, so
                    // the coin passes edge-on once.
                    if (trajectory.CoinFlipCycles > 0f)
                    {
                        float widthScale = Mathf.Abs(Mathf.Cos(progress * trajectory.CoinFlipCycles * Mathf.PI * 2f + trajectory.CoinFlipPhase));
                        scaleMultiplier.x *= Mathf.Lerp(0.45f, 1f, widthScale);
                    }
                }
                else if (pieceElapsedSeconds < trajectory.FlightSeconds + trajectory.SettleSeconds)
                {
                    // Settling eases from Landing to Resting with a cubic ease-out. A main bounce,
                    // sin(πp) fading with (1 − p), and a faster secondary bounce, gone by p ≈
                    // 0.71, lift the piece meanwhile.
                    float settleDuration = Mathf.Max(0.01f, trajectory.SettleSeconds);
                    float progress = Mathf.Clamp01((pieceElapsedSeconds - trajectory.FlightSeconds) / settleDuration);
                    float eased = EaseOutCubic(progress);
                    float oneBounce = Mathf.Sin(progress * Mathf.PI) * trajectory.SettleBounceHeight * (1f - progress);
                    float secondBounce = Mathf.Sin(progress * Mathf.PI * 2f) * trajectory.SecondaryBounceHeight
                                         * Mathf.Max(0f, 1f - progress * 1.4f);
                    position = Vector2.Lerp(trajectory.Landing, trajectory.Resting, eased) + new Vector2(0f, oneBounce + secondBounce);
                    // Rotation eases from the impact angle to the target rounded to 4 degrees,
                    // matching the rest phase exactly at progress 1. A wobble on top decays to
                    // zero.
                    rotationDegrees = Mathf.Lerp(
                        trajectory.ImpactRotationDegrees,
                        Mathf.Round(trajectory.TargetRotationDegrees / RotationSnapDegrees) * RotationSnapDegrees,
                        eased);
                    rotationDegrees += Mathf.Sin(progress * Mathf.PI * 2.5f) * trajectory.WobbleDegrees * (1f - progress);

                    // Squash widens and flattens the piece on impact and fades linearly. E.g.
                    // ImpactSquash 0.2 at progress 0 gives 1.2 times the width and 0.85 times the
                    // height before the pulse.
                    float impactSquash = trajectory.ImpactSquash * (1f - progress);
                    float impactPulse = trajectory.ImpactPulseScale * (1f - eased);
                    scaleMultiplier = new Vector2(scale * (1f + impactSquash), scale * Mathf.Max(0.01f, 1f - impactSquash * 0.75f));
                    scaleMultiplier *= 1f + impactPulse;
                }
                else
                {
                    // At rest there is no squash, bounce or flutter, only the snapped angle.
                    position = trajectory.Resting;
                    rotationDegrees = Mathf.Round(trajectory.TargetRotationDegrees / RotationSnapDegrees) * RotationSnapDegrees;
                }

                Color bodyColor = Color.white;
                // The pop overlaps whatever phase runs during the first PopSeconds. Scale rises
                // from 62% through an EaseOutBack overshoot past full size, and colour blends from
                // WarmTint to white.
                if (trajectory.PopSeconds > 0f && pieceElapsedSeconds < trajectory.PopSeconds)
                {
                    float progress = Mathf.Clamp01(pieceElapsedSeconds / Mathf.Max(0.01f, trajectory.PopSeconds));
                    float popScale = Mathf.LerpUnclamped(0.62f, 1f, EaseOutBack(progress));
                    popScale *= 1f + Mathf.Sin(progress * Mathf.PI) * trajectory.PopOvershootScale;
                    scaleMultiplier *= popScale;
                    bodyColor = Color.Lerp(warmTint, Color.white, EaseOutCubic(progress));
                }

                // Smoothstep progress, which also clamps, takes alpha from 1 to 0 and scale toward
                // FadeShrinkScale; e.g. halfway through the fade alpha is 0.5.
                if (pieceElapsedSeconds >= trajectory.FadeStartSeconds)
                {
                    float fadeProgress = Smooth((pieceElapsedSeconds - trajectory.FadeStartSeconds)
                                                / Mathf.Max(0.01f, trajectory.FadeSeconds));
                    alpha = 1f - fadeProgress;
                    scaleMultiplier *= Mathf.Lerp(1f, trajectory.FadeShrinkScale, fadeProgress);
                }

                if (transform != null)
                {
                    transform.localPosition = position;
                    transform.localRotation = Quaternion.Euler(0f, 0f, rotationDegrees);
                    transform.localScale = new Vector3(
                        scaleMultiplier.x,
                        scaleMultiplier.y,
                        1f);
                }
                // Shadow depth and alpha share one air progress that is 0 outside flight, so after
                // landing the shadow sits at its grounded pose.
                ApplyShadowDepth(shadowAirProgress);
                SetAlpha(bodyColor, alpha, shadowAirProgress);
            }

            /// <summary>
            /// Showing a piece restores body alpha to 1 only when it was 0, so a partial value is
            /// kept; the shadow takes shadowColor's alpha. The root is toggled only on a real
            /// change.
            /// </summary>
            public void SetVisible(bool visible)
            {
                if (bodyRenderer != null)
                {
                    Color color = bodyRenderer.color;
                    color.a = visible ? (color.a <= 0f ? 1f : color.a) : 0f;
                    bodyRenderer.color = color;
                    bodyRenderer.enabled = visible;
                }

                if (shadowRenderer != null)
                {
                    Color color = shadowRenderer.color;
                    color.a = visible ? shadowColor.a : 0f;
                    shadowRenderer.color = color;
                    shadowRenderer.enabled = visible;
                }

                if (gameObject != null && gameObject.activeSelf != visible)
                {
                    gameObject.SetActive(visible);
                }
            }

            private void ApplyVisual(
                CafeWorldCurrencyVisualDefinition definition,
                Sprite sprite,
                int sortingOrder,
                float worldUnitsPerUiPixel)
            {
                // Body and shadow share the sprite. The body draws one order above the shadow, and
                // the shadow is shifted by ShadowOffset in UI pixels. The shadow pose is cached
                // afterwards because ApplyRenderer has just reset it.
                ApplyRenderer(bodyRenderer, sprite, Color.white, definition.Size, Vector2.zero, sortingOrder + BodySortingOffset, worldUnitsPerUiPixel);
                ApplyRenderer(shadowRenderer, sprite, shadowColor, definition.Size, definition.ShadowOffset, sortingOrder, worldUnitsPerUiPixel);
                CacheShadowTransform();
            }

            private void CacheShadowTransform()
            {
                if (shadowRenderer == null)
                {
                    shadowBaseLocalPosition = Vector3.zero;
                    shadowBaseLocalScale = Vector3.one;
                    return;
                }

                Transform shadowTransform = shadowRenderer.transform;
                shadowBaseLocalPosition = shadowTransform.localPosition;
                shadowBaseLocalScale = shadowTransform.localScale;
            }

            /// <summary>
            /// Lowers the shadow by up to ShadowLiftDistance and shrinks it toward 78% as the piece
            /// rises. Each frame it works from the cached grounded pose.
            /// </summary>
            private void ApplyShadowDepth(float airProgress)
            {
                if (shadowRenderer == null)
                {
                    return;
                }

                float clampedAirProgress = Mathf.Clamp01(airProgress);
                Transform shadowTransform = shadowRenderer.transform;
                shadowTransform.localPosition = shadowBaseLocalPosition
                                                + new Vector3(0f, -trajectory.ShadowLiftDistance * clampedAirProgress, 0f);
                shadowTransform.localScale = shadowBaseLocalScale
                                             * Mathf.Lerp(1f, MinimumAirShadowScale, clampedAirProgress);
            }

            private void SetAlpha(Color bodyColor, float alpha, float shadowAirProgress)
            {
                if (bodyRenderer != null)
                {
                    bodyColor.a = alpha;
                    bodyRenderer.color = bodyColor;
                }

                if (shadowRenderer != null)
                {
                    Color color = shadowColor;
                    // Multiplies shadowColor's own alpha by the body fade and by a factor easing
                    // to 48% in the air; e.g. shadow alpha 0.5 at mid-flight with no fade gives
                    // 0.24.
                    color.a *= alpha * Mathf.Lerp(1f, MinimumAirShadowAlpha, Mathf.Clamp01(shadowAirProgress));
                    shadowRenderer.color = color;
                }
            }

            /// <summary>
            /// Fits the sprite to the given size in UI pixels converted to world units, whatever
            /// the sprite's own resolution. E.g. size (40, 20) at 0.015 is 0.6 by 0.3 units, so
            /// sprite bounds of 1.2 by 0.6 get scale 0.5 by 0.5. Without a sprite the renderer is
            /// disabled and its scale reset.
            /// </summary>
            private static void ApplyRenderer(
                SpriteRenderer renderer,
                Sprite sprite,
                Color color,
                Vector2 size,
                Vector2 offset,
                int sortingOrder,
                float worldUnitsPerUiPixel)
            {
                if (renderer == null)
                {
                    return;
                }

                renderer.sprite = sprite;
                renderer.color = color;
                renderer.sortingOrder = sortingOrder;
                renderer.enabled = sprite != null;
                Transform renderTransform = renderer.transform;
                renderTransform.localPosition = new Vector3(offset.x * worldUnitsPerUiPixel, offset.y * worldUnitsPerUiPixel, SpriteDepth);

                if (sprite == null)
                {
                    renderTransform.localScale = Vector3.one;
                    return;
                }

                Vector2 targetWorldSize = size * worldUnitsPerUiPixel;
                Vector3 spriteWorldSize = sprite.bounds.size;
                renderTransform.localScale = new Vector3(
                    targetWorldSize.x / Mathf.Max(0.0001f, spriteWorldSize.x),
                    targetWorldSize.y / Mathf.Max(0.0001f, spriteWorldSize.y),
                    1f);
            }
        }

        /// <summary>
        /// Swaps the components when x is larger, leaving x as the minimum and y as the maximum.
        /// </summary>
        private static void SortRange(ref Vector2 range)
        {
            if (range.x <= range.y)
            {
                return;
            }

            float oldMinimum = range.y;
            range.y = range.x;
            range.x = oldMinimum;
        }

        /// <summary>
        /// Smoothstep 3t² − 2t³ on a clamped input: flat at 0 and 1, and 0.5 at 0.5.
        /// </summary>
        private static float Smooth(float value)
        {
            float t = Mathf.Clamp01(value);
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// 1 − (1 − t)³ on a clamped input: fast start, slow finish; 0.5 gives 0.875.
        /// </summary>
        private static float EaseOutCubic(float value)
        {
            float inverse = 1f - Mathf.Clamp01(value);
            return 1f - inverse * inverse * inverse;
        }

        /// <summary>
        /// Runs from 0 at t = 0 to 1 at t = 1 but rises above 1 on the way, with the height set by
        /// OvershootAmount. At input 0, t is −1 and the sum is 1 − 2.70158 + 1.70158 = 0.
        /// </summary>
        private static float EaseOutBack(float value)
        {
            const float OvershootAmount = 1.70158f;
            float t = Mathf.Clamp01(value) - 1f;
            return 1f + (OvershootAmount + 1f) * t * t * t + OvershootAmount * t * t;
        }
    }
}
