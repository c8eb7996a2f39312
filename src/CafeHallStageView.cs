/*
 * Picks which hall stage is shown from the network's hall seat capacity and keeps scene objects,
 * room shades and the dog route in step with it. The component binds to the game root's current
 * context and subscribes to its network and PC events. Those events feed RefreshFromContext, then
 * ApplyHallSeats, which either hands an upward live change to the opening player through RiseLive
 * or snaps with SnapToStage. The opening player reports back through CompleteOpening, and owed
 * beats keep a stage's shade dark until CompleteOwedBeat or SettleOwedBeats clears it. The
 * current, opened and pending indices are shared by all these paths, and OpenedStageChanged is
 * raised only from ApplyStageObjects.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace InternetCafeIdle
{
    /// <summary>
    /// Shows one cafe-world stage at a time. The stage with the highest Hall
    /// Seats threshold that the current hall seat capacity reaches is active,
    /// and the objects of every other stage are hidden.
    ///
    /// A live rise to a larger stage is handed to the opening player; the
    /// opened state trails behind until the opening completes. Any other
    /// change snaps straight to the target stage.
    /// </summary>
    [AddComponentMenu("Internet Cafe Idle/Cafe Hall Stage View")]
    [DisallowMultipleComponent]
    public sealed class CafeHallStageView : MonoBehaviour, ICafeHallOpenedStageSource
    {
        /// <summary>
        /// ResolveStageIndex keeps the last index whose HallSeats is at or below the capacity, so
        /// order decides the winner. With thresholds 15, 30 and 60 and a capacity of 40, index 1 is
        /// chosen.
        /// </summary>
        [SerializeField]
        [Tooltip("Hall stages from smallest to largest. The stage with the highest Hall Seats value the current hall seat capacity reaches is shown; the objects of every other stage are hidden.")]
        private CafeHallStage[] stages = Array.Empty<CafeHallStage>();

        [SerializeField]
        [Tooltip("Cafe dog that follows the Dog Route of the current stage. Optional.")]
        private CafeWorldDogView dogView;

        /// <summary>
        /// IsOpenedFor consults only these entries, not each stage's own Objects list, when it
        /// decides whether a target is opened.
        /// </summary>
        [SerializeField]
        [Tooltip("Objects shown over a range of stages (rooms build). Evaluated together with each stage's own Objects list: an object is active when any entry that lists it says so.")]
        private List<CafeHallStageObject> stageObjects = new();

        /// <summary>
        /// Read through RoomShadeDarkAlpha, which clamps it again to the 0..1 range.
        /// </summary>
        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("Darkness of a room that is visible but not opened yet (room shade alpha).")]
        private float roomShadeDarkAlpha = 0.85f;

        [SerializeField]
        [Tooltip("Sorting order of the room shades: above every dynamic CafeWorld order, below the wall bands.")]
        private int roomShadeSortingOrder = 32000;

        /// <summary>
        /// Scratch collections for ApplyStageObjects. They are cleared before and after each pass,
        /// so no object references are held between calls.
        /// </summary>
        private readonly HashSet<GameObject> wantedActiveObjects = new();
        private readonly List<GameObject> managedObjects = new();
        /// <summary>
        /// Kept free of duplicates and sorted ascending by AddOwedBeat, so NextOwedBeatStageIndex
        /// is always the lowest owed stage.
        /// </summary>
        private readonly List<int> owedBeatStageIndices = new();
        private InternetCafeGameRoot subscribedGameRoot;
        private InternetCafeGameContext context;
        private IDisposable networkChangedSubscription;
        private IDisposable pcPurchasedSubscription;
        private IDisposable pcBecameCompleteSubscription;
        private CafeHallOpeningPlayer openingPlayer;
        private Texture2D shadeTexture;
        private Sprite shadeSprite;
        /// <summary>
        /// -1 means none. The current index is the stage being shown. The opened index can trail it
        /// during a live rise. The pending index is the stage whose opening the player is still
        /// playing.
        /// </summary>
        private int currentStageIndex = -1;
        private int openedStageIndex = -1;
        private int pendingOpeningStageIndex = -1;
        /// <summary>
        /// Set when CompleteOpening skips applying objects. The next ApplyHallSeats call, even on
        /// the same stage, reapplies them.
        /// </summary>
        private bool stageObjectsStale;
        /// <summary>
        /// OpenedStageChanged is raised only at the end of ApplyStageObjects, so a change made with
        /// object application skipped is reported on the next apply.
        /// </summary>
        private bool openedStageChangeUnsent;
        /// <summary>
        /// Records the origin of the latest change. CompleteOpening always sets it to true.
        /// </summary>
        private bool openedStageChangeLive;

        public event Action OpenedStageChanged;

        public IReadOnlyList<CafeHallStage> Stages => stages;
        public int CurrentStageIndex => currentStageIndex;
        public int OpenedStageIndex => openedStageIndex;
        public int PendingOpeningStageIndex => pendingOpeningStageIndex;
        public bool IsOpeningPending => pendingOpeningStageIndex >= 0;
        public bool IsOpenedStageChangeLive => openedStageChangeLive;
        public int OwedBeatCount => owedBeatStageIndices.Count;
        public int NextOwedBeatStageIndex => owedBeatStageIndices.Count > 0 ? owedBeatStageIndices[0] : -1;
        public bool IsBeatOwed(int stageIndex) => owedBeatStageIndices.Contains(stageIndex);

        /// <summary>
        /// Cached sibling lookup. Unity's null check makes it fetch again if the cached component
        /// was destroyed.
        /// </summary>
        private CafeHallOpeningPlayer OpeningPlayer
        {
            get
            {
                if (openingPlayer == null)
                    openingPlayer = GetComponent<CafeHallOpeningPlayer>();
                return openingPlayer;
            }
        }

        public int CurrentHallSeats => IsValidStageIndex(currentStageIndex) ? stages[currentStageIndex].HallSeats : 0;
        /// <summary>
        /// Falls back to 15 when no valid stage is opened. CurrentHallSeats falls back to 0
        /// instead.
        /// </summary>
        public int OpenedHallSeats => IsValidStageIndex(openedStageIndex) ? stages[openedStageIndex].HallSeats : 15;

        /// <summary>
        /// Walks the target and each of its ancestors, checking every stageObjects entry aimed at
        /// that object against the opened seats. It returns true at the first entry that is active
        /// there. It returns false if entries exist but none is active. It returns true when no
        /// entry names the target or any ancestor, so unlisted objects count as opened.
        /// </summary>
        public bool IsOpenedFor(GameObject target)
        {
            if (target == null) return false;
            int openedHallSeats = OpenedHallSeats;
            bool targetIsManaged = false;
            for (Transform current = target.transform; current != null; current = current.parent)
            {
                for (int index = 0; stageObjects != null && index < stageObjects.Count; index++)
                {
                    CafeHallStageObject entry = stageObjects[index];
                    if (entry == null || entry.Target != current.gameObject) continue;
                    targetIsManaged = true;
                    if (entry.IsActiveAt(openedHallSeats, openedHallSeats)) return true;
                }
            }
            return !targetIsManaged;
        }

        /// <summary>
        /// OnEnable and Start both bind. Start catches a game root that only reports an instance by
        /// then. SubscribeToGameRoot returns early when the root is unchanged, so the second call
        /// does not subscribe twice.
        /// </summary>
        private void OnEnable()
        {
            SubscribeToGameRoot();
            BindCurrentContext();
        }

        private void Start()
        {
            SubscribeToGameRoot();
            BindCurrentContext();
        }

        /// <summary>
        /// Drops the context without a refresh, which disposes event subscriptions and settles owed
        /// beats. It then cancels the player and completes any pending opening with objects marked
        /// stale.
        /// </summary>
        private void OnDisable()
        {
            UnsubscribeFromGameRoot();
            BindContext(null, refresh: false);
            FinishPendingOpeningOnDisable();
        }

        private void OnDestroy()
        {
            // The sprite is destroyed before the texture it was built from.
            DestroyRuntimeObject(shadeSprite);
            DestroyRuntimeObject(shadeTexture);
            shadeSprite = null;
            shadeTexture = null;
        }

        /// <summary>
        /// A non-live apply never plays an opening: it snaps or does nothing.
        /// </summary>
        public void ApplyHallSeats(int hallSeats)
        {
            ApplyHallSeats(hallSeats, live: false);
        }

        /// <summary>
        /// The live origin distinguishes a purchase made in play from the
        /// startup refresh. Only a live rise plays the opening movement.
        /// </summary>
        public void ApplyHallSeats(int hallSeats, bool live)
        {
            int targetStageIndex = ResolveStageIndex(hallSeats);
            // -1 comes back only when no valid stage resolves. Nothing changes then, not even the
            // live flag.
            if (targetStageIndex < 0) return;
            openedStageChangeLive = live;

            // Requiring a current stage means the first apply after binding snaps even when it is
            // marked live.
            if (live && currentStageIndex >= 0)
            {
                if (targetStageIndex == currentStageIndex)
                {
                    // same stage: only stale objects are refreshed
                    if (stageObjectsStale) ApplyStageObjects();
                    return;
                }

                CafeHallOpeningPlayer player = OpeningPlayer;
                // Only an upward change with a player able to play takes the live path. A live
                // drop, or a rise with no usable player, falls through to the snap below.
                if (targetStageIndex > currentStageIndex && player != null && player.CanPlayOpenings)
                {
                    RiseLive(targetStageIndex, player);
                    return;
                }
            }

            // Skips work only when fully settled. If an opening is still pending on the same
            // stage, a non-live apply snaps, which cancels that opening.
            if (targetStageIndex == currentStageIndex && targetStageIndex == openedStageIndex
                && pendingOpeningStageIndex < 0 && !stageObjectsStale)
            {
                return;
            }
            SnapToStage(targetStageIndex);
        }

        /// <summary>
        /// Called when the opening player has finished the movement (or is
        /// restored with no movement left): the opened state follows the
        /// player and the staged dog walk starts.
        /// </summary>
        public bool CompleteOpening(int stageIndex, float dogSpeedMultiplier)
            => CompleteOpening(stageIndex, dogSpeedMultiplier, true);

        public bool CompleteOpening(int stageIndex, float dogSpeedMultiplier, bool applyObjects)
            => CompleteOpening(stageIndex, dogSpeedMultiplier, applyObjects, false);

        /// <summary>
        /// <paramref name="oweBeat"/>: the stage owes a beat — its room shade
        /// stays at the dark alpha and clears when the beat completes.
        /// </summary>
        public bool CompleteOpening(int stageIndex, float dogSpeedMultiplier, bool applyObjects, bool oweBeat)
        {
            // Rejects any stage other than the pending one. A late callback after a snap or
            // cancel, which reset the pending index to -1, returns false and changes nothing.
            if (stageIndex < 0 || stageIndex != pendingOpeningStageIndex || !IsValidStageIndex(stageIndex)) return false;

            pendingOpeningStageIndex = -1;
            openedStageChangeLive = true;
            if (oweBeat)
            {
                AddOwedBeat(stageIndex);
                SetRoomShadeAlpha(stageIndex, RoomShadeDarkAlpha);
            }
            else
            {
                SetRoomShadeAlpha(stageIndex, 0f);
            }
            // Sets the opened stage before ApplyStageObjects, so that pass uses the new opened
            // seats and raises OpenedStageChanged.
            SetOpenedStage(stageIndex);
            if (applyObjects) ApplyStageObjects();
            else stageObjectsStale = true;

            CafeHallStage stage = stages[stageIndex];
            // The dog walks only for a positive multiplier. Internal completions pass 0, so forced
            // finishes keep the dog on its route without a walk.
            if (dogView != null && dogSpeedMultiplier > 0f && stage.DogSleepTarget != null)
                dogView.WalkToSleepPoint(stage.DogSleepTarget.position, dogSpeedMultiplier);

            return true;
        }

        /// <summary>
        /// The beat owed by a stage ended: its room shade clears. Shades of
        /// other stages that still owe a beat stay.
        /// </summary>
        public bool CompleteOwedBeat(int stageIndex)
        {
            // Returns false and leaves the shade untouched when the stage owed no beat.
            if (!owedBeatStageIndices.Remove(stageIndex)) return false;
            SetRoomShadeAlpha(stageIndex, 0f);
            return true;
        }

        /// <summary>
        /// All owed beats complete without a look: every owed room shade
        /// hides and no beat runs for any of them.
        /// </summary>
        public void SettleOwedBeats()
        {
            // Clears every owed shade before emptying the list, leaving no stage dark.
            for (int index = 0; index < owedBeatStageIndices.Count; index++)
                SetRoomShadeAlpha(owedBeatStageIndices[index], 0f);
            owedBeatStageIndices.Clear();
        }

        private void AddOwedBeat(int stageIndex)
        {
            if (owedBeatStageIndices.Contains(stageIndex)) return;
            owedBeatStageIndices.Add(stageIndex);
            // Sorting after each insert keeps the list in stage order for NextOwedBeatStageIndex.
            owedBeatStageIndices.Sort();
        }

        /// <summary>
        /// The room shade of a stage shows at the given alpha and hides at
        /// zero or below.
        /// </summary>
        public void SetRoomShadeAlpha(int stageIndex, float alpha)
        {
            // An invalid index or a stage without a shade renderer is a no-op.
            SpriteRenderer shade = IsValidStageIndex(stageIndex) ? stages[stageIndex].RoomShade : null;
            if (shade == null) return;
            if (alpha <= 0f)
            {
                if (shade.enabled) shade.enabled = false;
                return;
            }
            // The generated white sprite is assigned only when the renderer has none. Its white
            // pixel lets the black color below tint the shade fully.
            if (shade.sprite == null) shade.sprite = GetShadeSprite();
            // The sorting order and color are reapplied on every show, so inspector edits take
            // effect on the next call.
            shade.sortingOrder = roomShadeSortingOrder;
            shade.color = new Color(0f, 0f, 0f, Mathf.Clamp01(alpha));
            shade.enabled = true;
        }

        public float RoomShadeDarkAlpha => Mathf.Clamp01(roomShadeDarkAlpha);

        /// <summary>
        /// The opening player's pan target: the look position and orthographic
        /// size of a stage.
        /// </summary>
        public bool TryGetOpeningLook(int stageIndex, out Vector3 center, out float orthographicSize)
        {
            // The outs are zeroed first, so callers get zero values when this returns false.
            center = Vector3.zero;
            orthographicSize = 0f;
            if (!IsValidStageIndex(stageIndex) || stages[stageIndex].LookTarget == null) return false;
            center = stages[stageIndex].LookTarget.position;
            orthographicSize = stages[stageIndex].LookOrthographicSize;
            return true;
        }

        /// <summary>
        /// A live rise: the opened state trails one stage behind the player
        /// for the whole movement and follows once the opening completes.
        /// </summary>
        private void RiseLive(int stageIndex, CafeHallOpeningPlayer player)
        {
            // A rise during another opening first finishes it at once owing a beat. It then
            // completes that opening with no dog walk, so its shade stays dark until the beat.
            if (pendingOpeningStageIndex >= 0)
            {
                player.FinishOpeningNow(oweBeat: true);
                CompleteOpening(pendingOpeningStageIndex, 0f);
            }
            // the stage just below the target opens now
            if (stageIndex - 1 > openedStageIndex) SetOpenedStage(stageIndex - 1);
            currentStageIndex = stageIndex;
            pendingOpeningStageIndex = stageIndex;
            // Objects are applied with the new current stage but the lower opened stage, so range
            // entries see both seat counts.
            ApplyStageObjects();
            // the target stage and every stage that owes a beat stay dark
            for (int index = 0; index < stages.Length; index++)
                SetRoomShadeAlpha(index, index == stageIndex || IsBeatOwed(index) ? RoomShadeDarkAlpha : 0f);
            // Called last, so the player finds the current, pending and shade state already set.
            player.BeginOpening(stageIndex);
        }

        private void SnapToStage(int stageIndex)
        {
            CafeHallOpeningPlayer player = OpeningPlayer;
            // A snap discards any running opening before the indices change.
            if (player != null) player.CancelOpening();
            // owed beats are dropped without a look
            owedBeatStageIndices.Clear();
            pendingOpeningStageIndex = -1;
            currentStageIndex = stageIndex;
            // Set before ApplyStageObjects so the opened-stage event fires in the same pass.
            SetOpenedStage(stageIndex);
            ApplyStageObjects();
            for (int index = 0; index < stages.Length; index++) SetRoomShadeAlpha(index, 0f);
        }

        private void SetOpenedStage(int stageIndex)
        {
            // Setting the same stage raises no event and does not touch the dog route.
            if (openedStageIndex == stageIndex) return;
            openedStageIndex = stageIndex;
            openedStageChangeUnsent = true;
            // The dog follows the opened stage's route, not the current one, so during a live rise
            // it stays on the lower stage.
            if (dogView != null && IsValidStageIndex(stageIndex))
                dogView.SetRouteOverride(stages[stageIndex].DogRoute);
        }

        private void FinishPendingOpeningOnDisable()
        {
            CafeHallOpeningPlayer player = OpeningPlayer;
            if (player != null) player.CancelOpening();
            // Completes with applyObjects false, which only marks objects stale. Their toggling
            // waits for the next apply.
            if (pendingOpeningStageIndex >= 0) CompleteOpening(pendingOpeningStageIndex, 0f, applyObjects: false);
        }

        private void HandlePcPurchased(PcPurchased purchase) => HandlePcAppeared(purchase.SlotIndex);

        private void HandlePcBecameComplete(PcBecameComplete completed) => HandlePcAppeared(completed.SlotIndex);

        /// <summary>
        /// A PC that appears beyond the opened hall seats while an opening is
        /// pending finishes that opening at once.
        /// </summary>
        private void HandlePcAppeared(int slotIndex)
        {
            // Ignored with no pending opening or a slot below the opened seat count. With 30
            // opened seats, slot 30 finishes the opening and slot 29 is ignored.
            if (pendingOpeningStageIndex < 0 || slotIndex < OpenedHallSeats) return;
            CafeHallOpeningPlayer player = OpeningPlayer;
            if (player != null) player.FinishOpeningNow(oweBeat: true);
            CompleteOpening(pendingOpeningStageIndex, 0f);
        }

        public int ResolveStageIndex(int hallSeats)
        {
            // -1 when there are no stages at all.
            if (stages == null || stages.Length == 0) return -1;
            // Defaults to 0, so a capacity below every threshold still shows the first stage. With
            // thresholds 15, 30 and 60, capacity 10 gives 0, 30 gives 1 and 100 gives 2. Null
            // entries are skipped, and the final check returns -1 only if the result is still a
            // null stage 0.
            int resolvedStageIndex = 0;
            for (int index = 0; index < stages.Length; index++)
                if (stages[index] != null && stages[index].HallSeats <= hallSeats) resolvedStageIndex = index;
            return IsValidStageIndex(resolvedStageIndex) ? resolvedStageIndex : -1;
        }

        private void SubscribeToGameRoot()
        {
            InternetCafeGameRoot gameRoot = InternetCafeGameRoot.HasInstance ? InternetCafeGameRoot.Instance : null;
            // Also returns when both are null, so a missing root is not unsubscribed repeatedly.
            if (subscribedGameRoot == gameRoot) return;
            UnsubscribeFromGameRoot();
            subscribedGameRoot = gameRoot;
            if (subscribedGameRoot == null) return;
            subscribedGameRoot.RuntimeContextChanged += HandleRuntimeContextChanged;
            subscribedGameRoot.NewGameWaitingForCafeName += HandleNewGameWaitingForCafeName;
        }

        private void UnsubscribeFromGameRoot()
        {
            if (subscribedGameRoot == null) return;
            subscribedGameRoot.RuntimeContextChanged -= HandleRuntimeContextChanged;
            subscribedGameRoot.NewGameWaitingForCafeName -= HandleNewGameWaitingForCafeName;
            subscribedGameRoot = null;
        }

        private void BindCurrentContext()
        {
            // Binds null when there is no root or the root has no context yet.
            BindContext(subscribedGameRoot != null && subscribedGameRoot.HasContext ? subscribedGameRoot.Context : null, refresh: true);
        }

        private void HandleRuntimeContextChanged(InternetCafeGameContext runtimeContext)
        {
            BindContext(runtimeContext, refresh: true);
        }

        private void HandleNewGameWaitingForCafeName()
        {
            // A null context refreshes with 0 seats, which resolves to the first stage and snaps
            // there.
            BindContext(null, refresh: true);
        }

        private void BindContext(InternetCafeGameContext runtimeContext, bool refresh)
        {
            // A null binding always runs the cleanup, even when already null, so it disposes
            // subscriptions and settles beats every time.
            if (!ReferenceEquals(context, runtimeContext) || runtimeContext == null)
            {
                networkChangedSubscription?.Dispose();
                networkChangedSubscription = null;
                pcPurchasedSubscription?.Dispose();
                pcPurchasedSubscription = null;
                pcBecameCompleteSubscription?.Dispose();
                pcBecameCompleteSubscription = null;
                context = runtimeContext;
                if (context != null && context.Events != null)
                {
                    // A network change refreshes as live, which can start an opening. Purchases
                    // and completions can cut a pending opening short.
                    networkChangedSubscription = context.Events.Subscribe<CurrentNetworkChanged>(_ => RefreshFromContext(live: true));
                    pcPurchasedSubscription = context.Events.Subscribe<PcPurchased>(HandlePcPurchased);
                    pcBecameCompleteSubscription = context.Events.Subscribe<PcBecameComplete>(HandlePcBecameComplete);
                }
                // Every rebind clears the player's arrived tables and drops owed beats without a
                // look.
                CafeHallOpeningPlayer player = OpeningPlayer;
                if (player != null) player.ClearArrivedTables();
                SettleOwedBeats();
            }

            // The refresh after binding is non-live, so loading a context snaps instead of playing
            // an opening.
            if (refresh)
                RefreshFromContext(live: false);
        }

        private void RefreshFromContext(bool live)
        {
            // A missing context or network gives 0 seats.
            int hallSeats = context != null && context.Network != null
                ? context.Network.GetHallSeatCapacity()
                : 0;
            ApplyHallSeats(hallSeats, live);
        }

        private bool IsValidStageIndex(int stageIndex) => stages != null
            && stageIndex >= 0 && stageIndex < stages.Length && stages[stageIndex] != null;

        private void ApplyStageObjects()
        {
            stageObjectsStale = false;
            int currentSeats = CurrentHallSeats;
            // With no opened stage this falls back to the current seats, not to OpenedHallSeats'
            // 15.
            int openedSeats = IsValidStageIndex(openedStageIndex) ? stages[openedStageIndex].HallSeats : currentSeats;
            wantedActiveObjects.Clear();
            managedObjects.Clear();
            // an object is active when any entry listing it says so
            for (int index = 0; stages != null && index < stages.Length; index++)
            {
                if (stages[index] == null) continue;
                var own = stages[index].Objects;
                for (int objectIndex = 0; objectIndex < own.Count; objectIndex++)
                    AddManagedObject(own[objectIndex], index == currentStageIndex);
            }
            for (int index = 0; stageObjects != null && index < stageObjects.Count; index++)
            {
                CafeHallStageObject entry = stageObjects[index];
                if (entry == null) continue;
                AddManagedObject(entry.Target, entry.IsActiveAt(currentSeats, openedSeats));
            }

            // An object listed several times is wanted if any entry wants it, since the set
            // membership decides. Activations run before deactivations.
            for (int index = 0; index < managedObjects.Count; index++)
            {
                GameObject managedObject = managedObjects[index];
                if (wantedActiveObjects.Contains(managedObject) && !managedObject.activeSelf)
                    managedObject.SetActive(true);
            }

            for (int index = 0; index < managedObjects.Count; index++)
            {
                GameObject managedObject = managedObjects[index];
                if (!wantedActiveObjects.Contains(managedObject) && managedObject.activeSelf)
                    managedObject.SetActive(false);
            }

            wantedActiveObjects.Clear();
            managedObjects.Clear();

            // Raised after all objects are toggled, so listeners see the final object state.
            if (openedStageChangeUnsent)
            {
                openedStageChangeUnsent = false;
                OpenedStageChanged?.Invoke();
            }
        }

        private void AddManagedObject(GameObject managedObject, bool active)
        {
            // Null targets in either list are skipped.
            if (managedObject == null) return;
            managedObjects.Add(managedObject);
            if (active) wantedActiveObjects.Add(managedObject);
        }

        private Sprite GetShadeSprite()
        {
            if (shadeSprite != null) return shadeSprite;
            if (shadeTexture == null)
            {
                shadeTexture = new Texture2D(1, 1, TextureFormat.RGBA32, false) { name = "CafeHallRoomShade" };
                shadeTexture.filterMode = FilterMode.Point;
                shadeTexture.SetPixel(0, 0, Color.white);
                shadeTexture.Apply();
            }
            // A one-pixel sprite at one pixel per unit with a centered pivot is one world unit
            // square. The shade renderer's transform sets its size.
            shadeSprite = Sprite.Create(shadeTexture, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f), 1f);
            shadeSprite.name = "CafeHallRoomShade";
            return shadeSprite;
        }

        private static void DestroyRuntimeObject(UnityEngine.Object runtimeObject)
        {
            if (runtimeObject == null) return;
            // Destroy is deferred in play mode, while edit mode needs DestroyImmediate.
            if (Application.isPlaying) Destroy(runtimeObject);
            else DestroyImmediate(runtimeObject);
        }
    }
}
