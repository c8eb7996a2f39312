/*
 * Turns earned money and customer events into visuals in the cafe world. A payout becomes a pooled
 * bill burst and, when enabled, a pooled floating money tag on a world-space canvas. Both pools
 * are filled on first spawn, reused by oldest spawn sequence once a cap is reached, and advanced
 * each frame with unscaled time by the Tick methods, which clear their "has active" flags when
 * nothing is left running. Customer events switch PC screens and mouse state and start actor
 * arrival, departure and canteen trip animations. Trip paths are built in this view's local space,
 * and the same builders also answer ICustomerWalkDistanceSource, so measured walk distances match
 * the paths actors actually walk.
 */
using System;
using System.Collections.Generic;
using InternetCafeIdle.Numbers;
using UnityEngine;

namespace InternetCafeIdle
{
    public sealed partial class CafeWorldView : MonoBehaviour, ICustomerWalkDistanceSource
    {
        /// <summary>
        /// Returns false only when TryCompose cannot break the amount into currency. Every later
        /// early exit (no spawn position, no free burst) returns true even though no bill is drawn,
        /// so false means "no composition" rather than "nothing shown".
        /// </summary>
        bool SpawnMoneyBillBurst(int slotIndex, BigDouble earnedAmount, bool isManual)
        {
            CafeWorldCurrencyComposition composition;

            if (!CafeWorldCurrencyComposer.TryCompose(earnedAmount, out composition))
            {
                return false;
            }

            Vector3 spawnPosition;

            if (!TryGetMoneyBillSpawnWorldPosition(slotIndex, out spawnPosition))
            {
                return true;
            }

            // The floating tag is spawned before the pool is filled and before a burst is picked,
            // so the tag still appears when GetAvailableMoneyBillBurst returns null.
            SpawnWorldMoneyTag(earnedAmount, isManual, spawnPosition);

            EnsureMoneyBillPool();

            CafeWorldCurrencySpriteCatalog sprites = EnsureMoneyCurrencySpriteCatalog();
            CafeWorldMoneyBillBurst burst = GetAvailableMoneyBillBurst();

            if (burst == null)
            {
                return true;
            }

            // Both orders come from the slot binding when one exists. Otherwise they fall back to
            // world-position ordering with different offsets, so the foreground layer can sit in
            // front of the seated customer.
            int sortingOrder = GetMoneySortingOrder(slotIndex, spawnPosition);
            int foregroundSortingOrder = GetMoneyForegroundSortingOrder(slotIndex, spawnPosition);
            // Incremented before Activate so each burst gets a larger sequence than any earlier
            // one; GetAvailableMoneyBillBurst reuses the burst with the smallest sequence when the
            // cap is hit.
            moneyBillSpawnSequence++;
            burst.Activate(
                composition,
                sprites,
                isManual,
                ResolveMoneyBillBurstWorldOrigin(slotIndex, spawnPosition),
                moneyBillSpawnSequence,
                sortingOrder,
                foregroundSortingOrder,
                moneyBillWorldUnitsPerUiPixel,
                CreateMoneyBillMotion(slotIndex));
            // OR-ed rather than assigned, so a burst that ends at once cannot clear a flag that
            // other running bursts still need. Only TickMoneyBillBursts and
            // DeactivateMoneyBillBursts lower it.
            hasActiveMoneyBillBursts |= burst.IsActive;

            return true;
        }

        /// <summary>
        /// Vending-machine payout variant: it spawns no floating tag, is never treated as manual,
        /// and places the burst on the machine sprite instead of a PC slot.
        /// </summary>
        bool SpawnMachineMoneyBillBurst(CafeWorldVendingMachineView machine, BigDouble earnedAmount)
        {
            CafeWorldCurrencyComposition composition;

            if (!CafeWorldCurrencyComposer.TryCompose(earnedAmount, out composition))
            {
                return false;
            }

            // A missing or hidden machine still counts as handled (true), matching the slot path
            // where a missing spawn position returns true.
            if (machine == null || !machine.IsShown)
            {
                return true;
            }

            EnsureMoneyBillPool();

            CafeWorldCurrencySpriteCatalog sprites = EnsureMoneyCurrencySpriteCatalog();
            CafeWorldMoneyBillBurst burst = GetAvailableMoneyBillBurst();

            if (burst == null)
            {
                return true;
            }

            SpriteRenderer renderer = machine.MachineRenderer;
            Bounds bounds = renderer.bounds;
            // Horizontally centred on the machine sprite, at a fraction of its height; e.g. bounds
            // y from 1 to 3 with percent 0.25 gives y = 1 + 0.25 * 2 = 1.5. Mathf.Lerp clamps the
            // fraction to 0..1.
            Vector3 spawnPosition = new Vector3(
                bounds.center.x,
                Mathf.Lerp(bounds.min.y, bounds.max.y, vendingMachineMoneySpawnBoundsVerticalPercent),
                bounds.center.z);
            // Bills draw 2 orders above the machine renderer and the foreground layer 16 above
            // that (18 above the machine), so both stack over the machine however it is sorted.
            int sortingOrder = renderer.sortingOrder + 2;
            moneyBillSpawnSequence++;
            // Uses the float overload of CreateMoneyBillMotion, so the machine landing offset
            // replaces the slot-based front/back choice.
            burst.Activate(
                composition,
                sprites,
                false,
                spawnPosition,
                moneyBillSpawnSequence,
                sortingOrder,
                sortingOrder + 16,
                moneyBillWorldUnitsPerUiPixel,
                CreateMoneyBillMotion(vendingMachineMoneyLandingYOffset));
            hasActiveMoneyBillBursts |= burst.IsActive;

            return true;
        }

        /// <summary>
        /// Prefers the rendered PC bounds, then the PC feedback position; only when both fail does
        /// it return false with Vector3.zero, which makes SpawnMoneyBillBurst skip the slot.
        /// </summary>
        bool TryGetMoneyBillSpawnWorldPosition(int slotIndex, out Vector3 worldPosition)
        {
            Bounds bounds;

            if (TryGetRenderedPcWorldBounds(slotIndex, out bounds))
            {
                // Same height rule as machines: e.g. bounds y 0 to 2 with
                // moneyBillSpawnBoundsVerticalPercent 0.6 puts the spawn at y = 1.2, at the
                // bounds' x and z centre.
                worldPosition = new Vector3(
                    bounds.center.x,
                    Mathf.Lerp(bounds.min.y, bounds.max.y, moneyBillSpawnBoundsVerticalPercent),
                    bounds.center.z);
                return true;
            }

            if (TryGetRenderedPcFeedbackWorldPosition(slotIndex, out worldPosition))
            {
                return true;
            }

            worldPosition = Vector3.zero;
            return false;
        }

        /// <summary>
        /// Shifts the spawn point by layout. Back-layout slots move right and up by
        /// backLayoutMoneyBillSpawnYOffset; other bound slots move left with no extra height; slots
        /// without a binding get only moneyBillOriginOffset.
        /// </summary>
        Vector3 ResolveMoneyBillBurstWorldOrigin(int slotIndex, Vector3 worldPosition)
        {
            CafeWorldPcSlotBinding binding = FindSlotBinding(slotIndex);
            float xOffset = 0f;
            float yOffset = 0f;

            if (binding != null)
            {
                // Offsets are in UI pixels and converted to world units; e.g. a horizontal offset
                // of 20 at 0.01 units per pixel gives +0.2 for back layout and -0.2 otherwise.
                xOffset = (binding.UsesBackLayout ? 1f : -1f) * moneyBillLayoutSpawnHorizontalOffset * moneyBillWorldUnitsPerUiPixel;
                yOffset = binding.UsesBackLayout
                    ? backLayoutMoneyBillSpawnYOffset * moneyBillWorldUnitsPerUiPixel
                    : 0f;
            }

            // moneyBillOriginOffset is added without the pixel conversion, and z is kept from the
            // spawn position.
            return worldPosition + new Vector3(
                moneyBillOriginOffset.x + xOffset,
                moneyBillOriginOffset.y + yOffset,
                0f);
        }

        /// <summary>
        /// Layer used for the bills themselves; unbound slots fall back to depth sorting at the
        /// spawn point with moneySortingOffset.
        /// </summary>
        int GetMoneySortingOrder(int slotIndex, Vector3 fallbackWorldPosition)
        {
            CafeWorldPcSlotBinding binding = FindSlotBinding(slotIndex);

            if (binding != null)
            {
                return binding.MoneySortingOrder;
            }

            return GetWorldSortingOrder(fallbackWorldPosition, moneySortingOffset);
        }

        /// <summary>
        /// Layer used by the burst's foreground part; unbound slots fall back to the
        /// seated-customer offset, so it sorts like a customer at that spot.
        /// </summary>
        int GetMoneyForegroundSortingOrder(int slotIndex, Vector3 fallbackWorldPosition)
        {
            CafeWorldPcSlotBinding binding = FindSlotBinding(slotIndex);

            if (binding != null)
            {
                return binding.MoneyForegroundSortingOrder;
            }

            return GetWorldSortingOrder(fallbackWorldPosition, seatedCustomerSortingOffset);
        }

        /// <summary>
        /// Advances every active burst with unscaled time, so bills keep moving when Time.timeScale
        /// is changed. FlushPendingMoneyBillBursts runs on both paths, including the early return
        /// when nothing is active.
        /// </summary>
        void TickMoneyBillBursts()
        {
            if (!hasActiveMoneyBillBursts || moneyBillPool.Count == 0)
            {
                FlushPendingMoneyBillBursts();
                return;
            }

            float deltaTime = Time.unscaledDeltaTime;
            bool stillActive = false;

            for (int index = 0; index < moneyBillPool.Count; index++)
            {
                CafeWorldMoneyBillBurst burst = moneyBillPool[index];

                if (burst == null || !burst.IsActive)
                {
                    continue;
                }

                burst.Tick(deltaTime);
                // stillActive is rebuilt from scratch each frame, so the flag drops to false on
                // the first tick after the last burst ends.
                stillActive |= burst.IsActive;
            }

            hasActiveMoneyBillBursts = stillActive;
            FlushPendingMoneyBillBursts();
        }

        /// <summary>
        /// Lazily builds the pool. It creates a root under this view with an identity local
        /// transform, clamps the settings, drops destroyed entries, then tops the list up to
        /// moneyBillPoolSize. The pool only grows: a list already larger than the size is left as
        /// it is.
        /// </summary>
        void EnsureMoneyBillPool()
        {
            if (moneyBillRoot == null)
            {
                GameObject root = new GameObject("CafeWorldMoneyBillRoot");
                moneyBillRoot = root.transform;
                moneyBillRoot.SetParent(transform, false);
                moneyBillRoot.localPosition = Vector3.zero;
                moneyBillRoot.localRotation = Quaternion.identity;
                moneyBillRoot.localScale = Vector3.one;
            }

            ClampMoneyBillSettings();
            EnsureMoneyCurrencySpriteCatalog();

            // Walks backward so RemoveAt does not shift unvisited entries; Unity's == null is also
            // true for destroyed objects, so those are removed too.
            for (int index = moneyBillPool.Count - 1; index >= 0; index--)
            {
                if (moneyBillPool[index] == null)
                {
                    moneyBillPool.RemoveAt(index);
                }
            }

            // New entries are numbered from the current count, so after removing one of four
            // bursts the replacement is named _3.
            for (int index = moneyBillPool.Count; index < moneyBillPoolSize; index++)
            {
                moneyBillPool.Add(CreateMoneyBillBurst(index));
            }
        }

        /// <summary>
        /// Creates one pooled burst under the money root. Its initial sorting order comes from its
        /// world position after parenting; Activate later supplies the real per-spawn orders.
        /// </summary>
        CafeWorldMoneyBillBurst CreateMoneyBillBurst(int index)
        {
            GameObject burstObject = new GameObject("CafeWorldMoneyBillBurst_" + index);
            burstObject.transform.SetParent(moneyBillRoot, false);
            CafeWorldMoneyBillBurst burst = burstObject.AddComponent<CafeWorldMoneyBillBurst>();
            int sortingOrder = GetWorldSortingOrder(burstObject.transform.position, moneySortingOffset);
            burst.Initialize(sortingOrder, moneyBillWorldUnitsPerUiPixel);
            return burst;
        }

        /// <summary>
        /// Creates the catalog once and keeps it until DisposeMoneyCurrencySpriteCatalog.
        /// EnsureMoneyBillPool and both spawn paths call this, so a disposed catalog is rebuilt on
        /// the next spawn.
        /// </summary>
        CafeWorldCurrencySpriteCatalog EnsureMoneyCurrencySpriteCatalog()
        {
            if (moneyCurrencySpriteCatalog == null)
            {
                moneyCurrencySpriteCatalog = new CafeWorldCurrencySpriteCatalog();
            }

            return moneyCurrencySpriteCatalog;
        }

        /// <summary>
        /// Nulls the field after Dispose so the next Ensure call builds a fresh catalog instead of
        /// handing out a disposed one.
        /// </summary>
        void DisposeMoneyCurrencySpriteCatalog()
        {
            if (moneyCurrencySpriteCatalog != null)
            {
                moneyCurrencySpriteCatalog.Dispose();
                moneyCurrencySpriteCatalog = null;
            }
        }

        /// <summary>
        /// Back-layout slots land at backLayoutMoneyBillLandingYOffset; front-layout and unbound
        /// slots use moneyBillLandingYOffset.
        /// </summary>
        CafeWorldMoneyBillBurst.Motion CreateMoneyBillMotion(int slotIndex)
        {
            CafeWorldPcSlotBinding binding = FindSlotBinding(slotIndex);
            float landingYOffset = binding != null && binding.UsesBackLayout
                ? backLayoutMoneyBillLandingYOffset
                : moneyBillLandingYOffset;
            return CreateMoneyBillMotion(landingYOffset);
        }

        /// <summary>
        /// Packs the tuning fields into one motion value per spawn. Pixel-based distances are
        /// multiplied by moneyBillWorldUnitsPerUiPixel, while times, multipliers, degrees, the
        /// scale range and colours pass through unchanged.
        /// </summary>
        CafeWorldMoneyBillBurst.Motion CreateMoneyBillMotion(float landingYOffset)
        {
            return new CafeWorldMoneyBillBurst.Motion
            {
                PopSeconds = moneyBillPopSeconds,
                SettleSeconds = moneyBillSettleSeconds,
                FadeSeconds = moneyBillFadeSeconds,
                LandingYOffset = landingYOffset * moneyBillWorldUnitsPerUiPixel,
                FanStrength = moneyBillFanStrength,
                MaxStartDelaySeconds = moneyBillMaxStartDelaySeconds,
                ManualArcMultiplier = manualMoneyBillArcMultiplier,
                ManualFlightMultiplier = manualMoneyBillFlightMultiplier,
                ManualScaleMultiplier = manualMoneyBillScaleMultiplier,
                SettleBounceHeight = moneyBillSettleBounceHeight * moneyBillWorldUnitsPerUiPixel,
                SettleSecondaryBounceHeight = moneyBillSettleBounceHeight * moneyBillWorldUnitsPerUiPixel * 0.45f,
                FadeShrinkScale = 0.93f,
                FadeJitterSeconds = moneyBillFadeJitterSeconds,
                ImpactSquash = moneyBillImpactSquash,
                RotationOvershootDegrees = moneyBillRotationOvershootDegrees,
                WobbleDegrees = moneyBillWobbleDegrees,
                StartJitter = ScaleMoneyVector(moneyBillStartJitter),
                LandingRadius = ScaleMoneyVector(moneyBillLandingRadius),
                ArcHeight = ScaleMoneyVector(moneyBillArcHeight),
                FlightSeconds = moneyBillFlightSeconds,
                HoldSeconds = moneyBillHoldSeconds,
                ScaleRange = moneyBillScaleRange,
                ImpactSlideDistance = ScaleMoneyVector(moneyBillImpactSlideDistance),
                ShadowColor = moneyBillShadowColor,
                WarmTint = moneyBillWarmTint
            };
        }

        /// <summary>
        /// Scales both components; e.g. (30, 12) at 0.01 gives (0.3, 0.12).
        /// </summary>
        Vector2 ScaleMoneyVector(Vector2 value)
        {
            return value * moneyBillWorldUnitsPerUiPixel;
        }

        /// <summary>
        /// Selection rule: while fewer than maxActiveMoneyBillBursts bursts are active, it returns
        /// the first inactive one; at or above the cap it returns the active one with the smallest
        /// SpawnSequence, which is then restarted. E.g. a cap of 3 with active sequences 7, 9 and
        /// 12 reuses burst 7 even if idle bursts exist. Under the cap with no idle entry, or with
        /// only null entries, it returns null.
        /// </summary>
        CafeWorldMoneyBillBurst GetAvailableMoneyBillBurst()
        {
            CafeWorldMoneyBillBurst inactiveBurst = null;
            CafeWorldMoneyBillBurst oldestActiveBurst = null;
            int activeBurstCount = 0;

            for (int index = 0; index < moneyBillPool.Count; index++)
            {
                CafeWorldMoneyBillBurst burst = moneyBillPool[index];

                if (burst == null)
                {
                    continue;
                }

                if (!burst.IsActive)
                {
                    if (inactiveBurst == null)
                    {
                        inactiveBurst = burst;
                    }

                    continue;
                }

                activeBurstCount++;

                if (oldestActiveBurst == null || burst.SpawnSequence < oldestActiveBurst.SpawnSequence)
                {
                    oldestActiveBurst = burst;
                }
            }

            return activeBurstCount < maxActiveMoneyBillBursts ? inactiveBurst : oldestActiveBurst;
        }

        /// <summary>
        /// Hard stop: clears the activity flag and the pending queue, then deactivates every live
        /// burst.
        /// </summary>
        void DeactivateMoneyBillBursts()
        {
            hasActiveMoneyBillBursts = false;
            pendingMoneyBillBursts.Clear();

            for (int index = 0; index < moneyBillPool.Count; index++)
            {
                if (moneyBillPool[index] != null)
                {
                    moneyBillPool[index].Deactivate();
                }
            }
        }

        /// <summary>
        /// Shows the signed amount as a floating tag at the spawn point. It does nothing when tags
        /// are disabled or no tag can be taken from the pool. Manual and automatic payouts differ
        /// in style and base offset.
        /// </summary>
        void SpawnWorldMoneyTag(BigDouble earnedAmount, bool isManual, Vector3 worldPosition)
        {
            if (!worldMoneyTagEnabled)
            {
                return;
            }

            EnsureWorldMoneyTagPool();
            CafeWorldFloatingMoneyText tag = GetAvailableWorldMoneyTag();

            if (tag == null)
            {
                return;
            }

            tag.ApplyStyle(BuildWorldMoneyTagStyle(isManual));
            Vector2 baseOffset = isManual ? manualWorldMoneyTagBaseOffset : worldMoneyTagBaseOffset;
            // Scatter is symmetric around the base offset; e.g. scatter (5, 3) adds x in [-5, 5]
            // and y in [-3, 3]. ClampWorldMoneyTagSettings keeps both components non-negative, so
            // each Random.Range gets its lower bound first.
            baseOffset.x += UnityEngine.Random.Range(-worldMoneyTagSpawnScatter.x, worldMoneyTagSpawnScatter.x);
            baseOffset.y += UnityEngine.Random.Range(-worldMoneyTagSpawnScatter.y, worldMoneyTagSpawnScatter.y);
            // x comes from the horizontal speed range and y from the upward speed range;
            // ClampWorldMoneyTagSettings passes all three min/max ranges used here through
            // SortRange first.
            Vector2 horizontalSpeed = new Vector2(
                UnityEngine.Random.Range(worldMoneyTagHorizontalSpeed.x, worldMoneyTagHorizontalSpeed.y),
                UnityEngine.Random.Range(worldMoneyTagUpwardSpeed.x, worldMoneyTagUpwardSpeed.y));
            float rotationDegrees = UnityEngine.Random.Range(worldMoneyTagRotationDegrees.x, worldMoneyTagRotationDegrees.y);
            worldMoneyTagSpawnSequence++;
            // Moving the tag to the last sibling makes it draw after the other tags on the same
            // canvas, so the newest tag is on top.
            tag.transform.SetAsLastSibling();
            tag.Activate(
                BigDoubleFormatter.FormatSignedMoney(earnedAmount),
                worldPosition,
                baseOffset,
                horizontalSpeed,
                rotationDegrees,
                worldMoneyTagSpawnSequence,
                GetWorldMoneyTagWorldUnitsPerUiPixel());
            // OR-ed for the same reason as the burst flag; only TickWorldMoneyTags and
            // DeactivateWorldMoneyTags lower it.
            hasActiveWorldMoneyTags |= tag.IsActive;
        }

        /// <summary>
        /// Returns one of two parallel style sets, manual or automatic; both fill the same thirteen
        /// style fields from their own tuning values.
        /// </summary>
        CafeWorldFloatingMoneyText.Style BuildWorldMoneyTagStyle(bool isManual)
        {
            if (isManual)
            {
                return new CafeWorldFloatingMoneyText.Style
                {
                    PopScale = manualWorldMoneyTagPopScale,
                    PopSeconds = manualWorldMoneyTagPopSeconds,
                    SettleScale = manualWorldMoneyTagSettleScale,
                    SettleSeconds = manualWorldMoneyTagSettleSeconds,
                    LifetimeSeconds = manualWorldMoneyTagLifetimeSeconds,
                    FadeSeconds = manualWorldMoneyTagFadeSeconds,
                    ArcHeightPixels = manualWorldMoneyTagArcHeight,
                    FontSize = manualWorldMoneyTagFontSize,
                    SizePixels = manualWorldMoneyTagSize,
                    TextColor = manualWorldMoneyTagTextColor,
                    TextShadowColor = manualWorldMoneyTagTextShadowColor,
                    BackgroundColor = manualWorldMoneyTagBackgroundColor,
                    BorderColor = manualWorldMoneyTagBorderColor
                };
            }

            return new CafeWorldFloatingMoneyText.Style
            {
                PopScale = worldMoneyTagPopScale,
                PopSeconds = worldMoneyTagPopSeconds,
                SettleScale = worldMoneyTagSettleScale,
                SettleSeconds = worldMoneyTagSettleSeconds,
                LifetimeSeconds = worldMoneyTagLifetimeSeconds,
                FadeSeconds = worldMoneyTagFadeSeconds,
                ArcHeightPixels = worldMoneyTagArcHeight,
                FontSize = worldMoneyTagFontSize,
                SizePixels = worldMoneyTagSize,
                TextColor = worldMoneyTagTextColor,
                TextShadowColor = worldMoneyTagTextShadowColor,
                BackgroundColor = worldMoneyTagBackgroundColor,
                BorderColor = worldMoneyTagBorderColor
            };
        }

        /// <summary>
        /// Clamps first so the pool size is at least 1 before the top-up loop. The world-space
        /// canvas is created once, but its sorting order is re-applied on every call. Compaction
        /// and growth follow the same rules as the bill pool.
        /// </summary>
        void EnsureWorldMoneyTagPool()
        {
            ClampWorldMoneyTagSettings();

            if (worldMoneyTagCanvas == null)
            {
                GameObject canvasObject = new GameObject("CafeWorldMoneyTextRoot", typeof(RectTransform));
                canvasObject.transform.SetParent(transform, false);
                worldMoneyTagCanvas = canvasObject.AddComponent<Canvas>();
                worldMoneyTagCanvas.renderMode = RenderMode.WorldSpace;
            }

            worldMoneyTagCanvas.sortingOrder = worldMoneyTagSortingOrder;

            for (int index = worldMoneyTagPool.Count - 1; index >= 0; index--)
            {
                if (worldMoneyTagPool[index] == null)
                {
                    worldMoneyTagPool.RemoveAt(index);
                }
            }

            for (int index = worldMoneyTagPool.Count; index < worldMoneyTagPoolSize; index++)
            {
                worldMoneyTagPool.Add(CreateWorldMoneyTag(index));
            }
        }

        /// <summary>
        /// Each tag gets a RectTransform and CanvasGroup before Build. Font, material and shadow
        /// settings are applied only here, so later changes to those fields reach only tags created
        /// afterwards.
        /// </summary>
        CafeWorldFloatingMoneyText CreateWorldMoneyTag(int index)
        {
            GameObject tagObject = new GameObject("CafeWorldMoneyTag_" + index, typeof(RectTransform), typeof(CanvasGroup));
            tagObject.transform.SetParent(worldMoneyTagCanvas.transform, false);
            CafeWorldFloatingMoneyText tag = tagObject.AddComponent<CafeWorldFloatingMoneyText>();
            tag.Build(
                worldMoneyTagFont,
                worldMoneyTagTextMaterial,
                worldMoneyTagFontStyle,
                worldMoneyTagPanelShadowColor,
                worldMoneyTagHighlightColor,
                worldMoneyTagTextShadowOffset);
            // Deactivated at once so a new tag counts as idle and can be picked by
            // GetAvailableWorldMoneyTag.
            tag.Deactivate();
            return tag;
        }

        /// <summary>
        /// Same rule as GetAvailableMoneyBillBurst: first idle tag under the cap, otherwise the
        /// active tag with the lowest SpawnSequence. ClampWorldMoneyTagSettings keeps the cap
        /// between 1 and the pool size.
        /// </summary>
        CafeWorldFloatingMoneyText GetAvailableWorldMoneyTag()
        {
            CafeWorldFloatingMoneyText inactiveTag = null;
            CafeWorldFloatingMoneyText oldestActiveTag = null;
            int activeTagCount = 0;

            for (int index = 0; index < worldMoneyTagPool.Count; index++)
            {
                CafeWorldFloatingMoneyText tag = worldMoneyTagPool[index];

                if (tag == null)
                {
                    continue;
                }

                if (!tag.IsActive)
                {
                    if (inactiveTag == null)
                    {
                        inactiveTag = tag;
                    }

                    continue;
                }

                activeTagCount++;

                if (oldestActiveTag == null || tag.SpawnSequence < oldestActiveTag.SpawnSequence)
                {
                    oldestActiveTag = tag;
                }
            }

            return activeTagCount < maxActiveWorldMoneyTags ? inactiveTag : oldestActiveTag;
        }

        /// <summary>
        /// Unlike the bill tick, this returns straight away when nothing is active and has no flush
        /// step.
        /// </summary>
        void TickWorldMoneyTags()
        {
            if (!hasActiveWorldMoneyTags || worldMoneyTagPool.Count == 0)
            {
                return;
            }

            float deltaTime = Time.unscaledDeltaTime;
            // Read once per frame and passed to every tag, so a change to the pixel scale also
            // resizes tags already in flight.
            float unitsPerUiPixel = GetWorldMoneyTagWorldUnitsPerUiPixel();
            bool stillActive = false;

            for (int index = 0; index < worldMoneyTagPool.Count; index++)
            {
                CafeWorldFloatingMoneyText tag = worldMoneyTagPool[index];

                if (tag == null || !tag.IsActive)
                {
                    continue;
                }

                tag.Tick(deltaTime, unitsPerUiPixel);
                stillActive |= tag.IsActive;
            }

            hasActiveWorldMoneyTags = stillActive;
        }

        void DeactivateWorldMoneyTags()
        {
            hasActiveWorldMoneyTags = false;

            for (int index = 0; index < worldMoneyTagPool.Count; index++)
            {
                if (worldMoneyTagPool[index] != null)
                {
                    worldMoneyTagPool[index].Deactivate();
                }
            }
        }

        /// <summary>
        /// Tags use the bill conversion times their own factor; e.g. 0.01 * 2 = 0.02 world units
        /// per UI pixel. The clamp keeps the factor at least 0.01.
        /// </summary>
        float GetWorldMoneyTagWorldUnitsPerUiPixel()
        {
            return moneyBillWorldUnitsPerUiPixel * worldMoneyTagPixelScale;
        }

        /// <summary>
        /// The pool size is clamped before the cap so the cap's upper bound uses the corrected
        /// size; e.g. pool 0 and cap 5 become pool 1 and cap 1.
        /// </summary>
        void ClampWorldMoneyTagSettings()
        {
            worldMoneyTagPoolSize = Mathf.Max(1, worldMoneyTagPoolSize);
            maxActiveWorldMoneyTags = Mathf.Clamp(maxActiveWorldMoneyTags, 1, worldMoneyTagPoolSize);
            worldMoneyTagPixelScale = Mathf.Max(0.01f, worldMoneyTagPixelScale);
            worldMoneyTagSpawnScatter.x = Mathf.Max(0f, worldMoneyTagSpawnScatter.x);
            worldMoneyTagSpawnScatter.y = Mathf.Max(0f, worldMoneyTagSpawnScatter.y);
            SortRange(ref worldMoneyTagHorizontalSpeed);
            SortRange(ref worldMoneyTagUpwardSpeed);
            SortRange(ref worldMoneyTagRotationDegrees);
        }

        /// <summary>
        /// Arrival shows the arriving screen and frees the mouse, keeps the seat out of the
        /// foreground, then starts the walk-in from zero elapsed time.
        /// </summary>
        void HandleCustomerArriving(CustomerArriving customerArriving)
        {
            CafeWorldPcSlotBinding binding = FindSlotBinding(customerArriving.SlotIndex);

            if (binding != null)
            {
                binding.ShowArrivingBlueScreen();
            }

            if (binding != null)
            {
                binding.SetMouseInUse(false);
            }

            SetCustomerSeatForeground(customerArriving.SlotIndex, false);
            PlayCustomerArrival(customerArriving.CustomerId, customerArriving.SlotIndex, customerArriving.ArrivalSeconds, 0f);
        }

        /// <summary>
        /// Seating picks the seated screen content, then marks the mouse in use before the actor is
        /// placed in the seat.
        /// </summary>
        void HandleCustomerSeated(CustomerSeated customerSeated)
        {
            CafeWorldPcSlotBinding binding = FindSlotBinding(customerSeated.SlotIndex);
            ShowSeatedScreen(binding);

            if (binding != null)
            {
                binding.SetMouseInUse(true);
            }

            SetCustomerSeated(customerSeated.CustomerId, customerSeated.SlotIndex);
        }

        /// <summary>
        /// CanPlayLicenceOnScreenPickSlot receives only a licence key, so the slot is passed
        /// through screenPickSlotIndex. It is set just before binding.ShowSeatedScreen and reset to
        /// -1 afterwards. The delegate is cached once so each seating does not create a new one.
        /// </summary>
        void ShowSeatedScreen(CafeWorldPcSlotBinding binding)
        {
            if (binding == null)
            {
                return;
            }

            if (canPlayLicenceOnScreenPickSlot == null)
            {
                canPlayLicenceOnScreenPickSlot = CanPlayLicenceOnScreenPickSlot;
            }

            screenPickSlotIndex = binding.SlotIndex;
            binding.ShowSeatedScreen(canPlayLicenceOnScreenPickSlot, screenUsage);
            screenPickSlotIndex = -1;
        }

        /// <summary>
        /// True only when the licence and PC services exist, at least one edition of the licence is
        /// owned, its title resolves, the slot in screenPickSlotIndex exists and is active, and
        /// LicenceService.CanRun accepts that slot's PC for the title.
        /// </summary>
        bool CanPlayLicenceOnScreenPickSlot(string licenceKey)
        {
            LicenceService licences = context != null ? context.Licences : null;

            if (licences == null || context.Pcs == null || licences.GetOwnedEdition(licenceKey) <= 0)
            {
                return false;
            }

            LicenceTitleDefinition title;

            if (!licences.TryGetTitle(licenceKey, out title))
            {
                return false;
            }

            PcSlotRuntime slot;

            return context.Pcs.TryGetSlot(screenPickSlotIndex, out slot)
                && slot != null
                && slot.IsActive
                && licences.CanRun(slot.Pc, title);
        }

        /// <summary>
        /// Departure switches the screen to waiting black, frees the mouse and seat foreground, and
        /// starts the walk-out from zero elapsed time.
        /// </summary>
        void HandleCustomerDeparting(CustomerDeparting customerDeparting)
        {
            CafeWorldPcSlotBinding binding = FindSlotBinding(customerDeparting.SlotIndex);

            if (binding != null)
            {
                binding.ShowWaitingBlackScreen();
            }

            if (binding != null)
            {
                binding.SetMouseInUse(false);
            }

            SetCustomerSeatForeground(customerDeparting.SlotIndex, false);
            PlayCustomerDeparture(customerDeparting.CustomerId, customerDeparting.SlotIndex, customerDeparting.DepartureSeconds, 0f);
        }

        /// <summary>
        /// Final cleanup: besides resetting the screen and mouse, it forgets the too-fast mark and
        /// removes the actor, so a returning customer id starts clean.
        /// </summary>
        void HandleCustomerDeparted(CustomerDeparted customerDeparted)
        {
            CafeWorldPcSlotBinding binding = FindSlotBinding(customerDeparted.SlotIndex);

            if (binding != null)
            {
                binding.ShowWaitingBlackScreen();
            }

            if (binding != null)
            {
                binding.SetMouseInUse(false);
            }

            SetCustomerSeatForeground(customerDeparted.SlotIndex, false);
            tooFastTripCustomerIds.Remove(customerDeparted.CustomerId);
            RemoveCustomerActor(customerDeparted.CustomerId);
        }

        /// <summary>
        /// Starts the trip animation at the canteen's current elapsed time when the trip is already
        /// known, so it joins mid-walk instead of replaying from the seat.
        /// </summary>
        void HandleCanteenTripStarted(CanteenTripStarted tripStarted)
        {
            CanteenService canteen = context != null ? context.Canteen : null;
            float initialElapsed = 0f;
            CanteenTripInfo trip;

            if (canteen != null && canteen.TryGetTrip(tripStarted.CustomerId, out trip))
            {
                initialElapsed = trip.ElapsedSeconds;
            }

            // The too-fast mark is cleared first so every new trip gets its walkability re-checked
            // in TryPlayCustomerTrip.
            tooFastTripCustomerIds.Remove(tripStarted.CustomerId);
            TryPlayCustomerTrip(
                tripStarted.CustomerId,
                tripStarted.SlotIndex,
                tripStarted.MachineKey,
                tripStarted.OutSeconds,
                tripStarted.WaitSeconds,
                tripStarted.BackSeconds,
                initialElapsed);
        }

        /// <summary>
        /// Restarts a running trip for an actor being rebuilt, using the canteen's stored durations
        /// and elapsed time. It returns false for too-fast customers, missing trips and trips whose
        /// elapsed time has reached the total, so finished trips are not replayed.
        /// </summary>
        bool TryResumeCustomerTrip(int customerId, int slotIndex)
        {
            CanteenService canteen = context != null ? context.Canteen : null;
            CanteenTripInfo trip;

            return canteen != null
                && !tooFastTripCustomerIds.Contains(customerId)
                && canteen.TryGetTrip(customerId, out trip)
                && trip.ElapsedSeconds < trip.TotalSeconds
                && TryPlayCustomerTrip(
                    customerId,
                    slotIndex,
                    trip.MachineKey,
                    trip.OutSeconds,
                    trip.WaitSeconds,
                    trip.BackSeconds,
                    trip.ElapsedSeconds);
        }

        /// <summary>
        /// Builds both paths, checks the outbound length against the out and back durations at the
        /// maximum walk speed, then creates or reuses the actor and plays the trip. A failed check
        /// marks the customer as too fast, so TryResumeCustomerTrip skips it until a new trip or
        /// departure clears the mark.
        /// </summary>
        bool TryPlayCustomerTrip(
            int customerId,
            int slotIndex,
            string machineKey,
            float outSeconds,
            float waitSeconds,
            float backSeconds,
            float elapsedSeconds)
        {
            Vector3[] outPath;
            Vector3[] backPath;
            Vector3 seatPosition;
            bool startsAtSeat;
            CafeWorldCustomerRoute route;

            if (!TryBuildCustomerTripPaths(
                customerId,
                slotIndex,
                machineKey,
                out outPath,
                out backPath,
                out seatPosition,
                out startsAtSeat,
                out route))
            {
                return false;
            }

            if (!IsTripWalkable(
                CafeWorldCustomerActorView.GetPathLength(outPath),
                outSeconds,
                backSeconds,
                GetMaxTripWalkSpeed()))
            {
                tooFastTripCustomerIds.Add(customerId);
                return false;
            }

            CafeWorldCustomerActorView actor = EnsureCustomerActor(customerId, slotIndex);
            actor.PlayTrip(
                slotIndex,
                outPath,
                backPath,
                outSeconds,
                waitSeconds,
                backSeconds,
                elapsedSeconds,
                startsAtSeat,
                GetSeatedCustomerSortingOrder(slotIndex, seatPosition),
                route);
            CafeWorldPcSlotBinding binding = FindSlotBinding(slotIndex);

            if (binding != null)
            {
                binding.SetMouseInUse(false);
            }

            // The mouse and seat foreground are released for every started trip, including ones
            // that begin part-way through.
            SetCustomerSeatForeground(slotIndex, false);
            return true;
        }

        /// <summary>
        /// Uses the customer service's top walk speed times TripWalkSpeedTolerance when the service
        /// exists, otherwise the local maxTripWalkSpeed field.
        /// </summary>
        float GetMaxTripWalkSpeed()
        {
            CustomerService customers = context != null ? context.Customers : null;

            return customers != null
                ? customers.MaxWalkSpeed * TripWalkSpeedTolerance
                : maxTripWalkSpeed;
        }

        /// <summary>
        /// Builds local-space paths to a drink source and back. Cooler keys go to the cooler
        /// builder; anything else must resolve to a shown vending machine with a customer spot. The
        /// route choice picks one of three shapes: room-corner, room-canteen, or a direct lane. All
        /// out values are reset before any early return.
        /// </summary>
        bool TryBuildCustomerTripPaths(
            int customerId,
            int slotIndex,
            string machineKey,
            out Vector3[] outPath,
            out Vector3[] backPath,
            out Vector3 seatPosition,
            out bool startsAtSeat,
            out CafeWorldCustomerRoute route)
        {
            if (WaterCoolerTrip.IsCoolerKey(machineKey))
            {
                return TryBuildCoolerTripPaths(customerId, slotIndex, out outPath, out backPath, out seatPosition, out startsAtSeat, out route);
            }

            outPath = null;
            backPath = null;
            seatPosition = Vector3.zero;
            startsAtSeat = false;
            route = null;

            CafeWorldVendingMachineView machine = ResolveVendingMachine(machineKey);

            if (customerCharacter == null
                || machine == null
                || !machine.IsShown
                || machine.CustomerSpot == null)
            {
                return false;
            }

            Vector3 standLocalPosition;
            Vector3 approachLocalPosition;

            if (!TryGetCustomerStandLocalPosition(slotIndex, out standLocalPosition)
                || !TryGetCustomerApproachLocalPosition(slotIndex, out approachLocalPosition))
            {
                return false;
            }

            seatPosition = GetCustomerTripSeatLocalPosition(slotIndex, standLocalPosition);
            // The seat counts as a separate start point only when it is more than 0.01 units from
            // the stand point (squared 0.0001); e.g. a 0.005 gap gives 0.000025, so the walk
            // starts at the stand point.
            startsAtSeat = (seatPosition - standLocalPosition).sqrMagnitude > 0.0001f;

            Vector3 machineLocalPosition = transform.InverseTransformPoint(machine.CustomerSpot.position);
            // The machine point takes the stand point's z so the whole path lies in one depth
            // plane.
            machineLocalPosition.z = standLocalPosition.z;

            route = FindCustomerRoute(slotIndex);

            // When UsesFirstHallCornerTrip says so, the route is dropped and the direct lane
            // branch below is used.
            if (route != null && UsesFirstHallCornerTrip(machine.HasMachineKey, slotIndex))
            {
                route = null;
            }

            if (route != null && !machine.HasMachineKey)
            {
                // Only used for machines without a key: the last entry-path point's y sets the
                // corridor height for the corner path, and an empty entry path makes the trip
                // fail.
                List<Vector3> entryPath = CollectLocalPoints(customerEntryPathPoints, standLocalPosition.z, customerConfiguredPathBuffer);

                outPath = entryPath.Count > 0
                    ? BuildRoomCornerTripPath(
                        seatPosition,
                        standLocalPosition,
                        approachLocalPosition,
                        CollectLocalPoints(
                            SelectRoutePoints(route.ExitPoints, customerExitPathPoints),
                            standLocalPosition.z,
                            customerRoutePointBuffer),
                        entryPath[entryPath.Count - 1].y,
                        machineLocalPosition)
                    : null;

                if (outPath == null)
                {
                    return false;
                }

                // The return walk is the outbound path reversed, so both legs have the same
                // length.
                backPath = ReverseCustomerPath(outPath);
            }
            else if (route != null)
            {
                // The queue point is passed only when the machine has a CustomerQueue; otherwise
                // the flag is false and Vector3.zero is a placeholder.
                outPath = BuildRoomCanteenTripPath(
                    seatPosition,
                    standLocalPosition,
                    approachLocalPosition,
                    ResolveRouteCorridorY(route, approachLocalPosition.y),
                    CollectLocalPoints(route.CanteenPoints, standLocalPosition.z, customerRoutePointBuffer),
                    machine.CustomerQueue != null,
                    machine.CustomerQueue != null ? transform.InverseTransformPoint(machine.CustomerQueue.position) : Vector3.zero,
                    machineLocalPosition);
                backPath = ReverseCustomerPath(outPath);
            }
            else
            {
                // The lane point shares the machine's x and the approach point's y, so the walk
                // runs along the approach row and then turns straight to the machine.
                Vector3 laneMachinePosition = new Vector3(machineLocalPosition.x, approachLocalPosition.y, standLocalPosition.z);
                Vector3[] configuredOutPath = new Vector3[] { seatPosition, standLocalPosition, approachLocalPosition, laneMachinePosition, machineLocalPosition };
                outPath = BuildCustomerPath(configuredOutPath);
                // The direct lane's return path is built from the same five points in reverse
                // order, not by ReverseCustomerPath.
                backPath = BuildCustomerPath(new Vector3[] { machineLocalPosition, laneMachinePosition, approachLocalPosition, standLocalPosition, seatPosition });
            }

            return true;
        }

        /// <summary>
        /// Cooler trips reuse the customer's arrival path (approach to stand) between the seat and
        /// the cooler spot. They need the customer character, the research props view's cooler
        /// spot, and the stand and approach points.
        /// </summary>
        bool TryBuildCoolerTripPaths(
            int customerId,
            int slotIndex,
            out Vector3[] outPath,
            out Vector3[] backPath,
            out Vector3 seatPosition,
            out bool startsAtSeat,
            out CafeWorldCustomerRoute route)
        {
            outPath = null;
            backPath = null;
            seatPosition = Vector3.zero;
            startsAtSeat = false;
            route = null;

            Vector3 spotWorld;
            Vector3 standLocalPosition;
            Vector3 approachLocalPosition;

            if (customerCharacter == null || researchPropsView == null ||
                !researchPropsView.TryGetCoolerSpotWorldPosition(out spotWorld) ||
                !TryGetCustomerStandLocalPosition(slotIndex, out standLocalPosition) ||
                !TryGetCustomerApproachLocalPosition(slotIndex, out approachLocalPosition))
            {
                return false;
            }

            seatPosition = GetCustomerTripSeatLocalPosition(slotIndex, standLocalPosition);
            startsAtSeat = (seatPosition - standLocalPosition).sqrMagnitude > 0.0001f;

            Vector3 coolerLocal = transform.InverseTransformPoint(spotWorld);
            coolerLocal.z = standLocalPosition.z;

            Vector3[] arrivalPath = BuildCustomerArrivalPath(customerId, slotIndex, approachLocalPosition, standLocalPosition);
            outPath = BuildCoolerTripPath(seatPosition, arrivalPath, coolerLocal);
            backPath = ReverseCustomerPath(outPath);
            // The route is looked up only to be returned to the caller; the cooler path above does
            // not use it.
            route = FindCustomerRoute(slotIndex);
            return true;
        }

        /// <summary>
        /// Distance is 0 when there is no customer character or no arrival path, and only a
        /// positive length returns true, so a zero-length path also counts as unavailable.
        /// </summary>
        bool ICustomerWalkDistanceSource.TryGetArrivalDistance(int customerId, int slotIndex, out float distance)
        {
            Vector3[] path;
            distance = customerCharacter != null && TryBuildCustomerArrivalPath(customerId, slotIndex, out path)
                ? CafeWorldCustomerActorView.GetPathLength(path)
                : 0f;
            return distance > 0f;
        }

        /// <summary>
        /// Measures the departure path that is actually played, with the same zero and positive
        /// rules as arrival.
        /// </summary>
        bool ICustomerWalkDistanceSource.TryGetDepartureDistance(int customerId, int slotIndex, out float distance)
        {
            Vector3[] path;
            distance = customerCharacter != null && TryBuildPlayedDeparturePath(customerId, slotIndex, out path)
                ? CafeWorldCustomerActorView.GetPathLength(path)
                : 0f;
            return distance > 0f;
        }

        /// <summary>
        /// Runs the same path builder the trip animation uses, so reported distances match the
        /// walk. Both legs must have positive length for a true result.
        /// </summary>
        bool ICustomerWalkDistanceSource.TryGetTripDistances(
            int customerId,
            int slotIndex,
            string machineKey,
            out float outDistance,
            out float backDistance)
        {
            Vector3[] outPath;
            Vector3[] backPath;
            Vector3 seatPosition;
            bool startsAtSeat;
            CafeWorldCustomerRoute route;

            bool ok = TryBuildCustomerTripPaths(
                customerId,
                slotIndex,
                machineKey,
                out outPath,
                out backPath,
                out seatPosition,
                out startsAtSeat,
                out route);
            outDistance = ok ? CafeWorldCustomerActorView.GetPathLength(outPath) : 0f;
            backDistance = ok ? CafeWorldCustomerActorView.GetPathLength(backPath) : 0f;
            return outDistance > 0f && backDistance > 0f;
        }

        /// <summary>
        /// Only back-layout slots with a known seat point return a position other than the stand
        /// point, so startsAtSeat in the trip builders can be true only for those slots.
        /// </summary>
        Vector3 GetCustomerTripSeatLocalPosition(int slotIndex, Vector3 standPosition)
        {
            CafeWorldPcSlotBinding binding = FindSlotBinding(slotIndex);

            if (binding == null || !binding.UsesBackLayout)
            {
                return standPosition;
            }

            Vector3 seatPosition;
            return TryGetCustomerSeatLocalPosition(slotIndex, out seatPosition)
                ? seatPosition
                : standPosition;
        }
    }
}
