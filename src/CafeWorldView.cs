/*
 * Holds the inspector settings and runtime state of the MonoBehaviour that draws the cafe world.
 * That covers PC slots and tables, pooled customer actors with their entry, aisle, lane and exit
 * routing, and Y-based depth sorting. It also covers PC hover and press feedback, pooled banknote
 * bursts and floating money texts. Serialized fields are tuning values edited in the Unity
 * inspector. The readonly collections and plain private fields at the end are runtime state:
 * bindings, subscriptions, pools, reusable point buffers and once-per-slot warning sets. The class
 * also implements ICustomerWalkDistanceSource.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace InternetCafeIdle
{
    public sealed partial class CafeWorldView : MonoBehaviour, ICustomerWalkDistanceSource
    {
        [SerializeField]
        [Tooltip("Prefab and sprite mappings used for CafeWorld PC class visuals.")]
        private CafeWorldPcVisualSet visualSet;
        /// <summary>
        /// Unity treats an unassigned object reference as null, so leaving this empty is the
        /// inspector-level switch for scenes that should run without customer actors.
        /// </summary>
        [SerializeField]
        [Tooltip("CafeWorld customer character definition used for spawned NPC actors. Leave empty to disable CafeWorld customers in test scenes.")]
        private CustomerCharacterDefinition customerCharacter;
        /// <summary>
        /// Min(1) only clamps values typed into the inspector; a script can still set this int to 0
        /// or below, so code reading it cannot rely on the attribute alone.
        /// </summary>
        [SerializeField]
        [Min(1f)]
        [Tooltip("Number of CafeWorld customer actors prewarmed for reuse. The pool grows if more simultaneous customers are needed.")]
        private int customerActorPoolSize = 64;
        /// <summary>
        /// The default (-520, -300) equals the exit default, so unless one of them is changed
        /// customers leave at the same spot they came in.
        /// </summary>
        [SerializeField]
        [Tooltip("CafeWorld local-space position where customers enter the cafe.")]
        private Vector2 customerEntryLocalPosition = new Vector2(-520f, -300f);
        [SerializeField]
        [Tooltip("Scene marker used as the global CafeWorld customer entry point. Falls back to Customer Entry Local Position when empty.")]
        private Transform customerEntryPoint;
        /// <summary>
        /// Starts as an empty list, which means no configured arrival route; assigning a single
        /// point is already enough to switch to list-order routing, and a slot left empty in the
        /// inspector is stored as a null entry.
        /// </summary>
        [SerializeField]
        [Tooltip("Ordered arrival route. When at least one point is assigned, customers follow these points in list order before their PC Approach and Stand points, without automatic aisle segments.")]
        private List<Transform> customerEntryPathPoints = new List<Transform>();
        [SerializeField]
        [Tooltip("CafeWorld local-space position where customers leave the cafe.")]
        private Vector2 customerExitLocalPosition = new Vector2(-520f, -300f);
        [SerializeField]
        [Tooltip("Scene marker used as the global CafeWorld customer exit point. Falls back to Customer Exit Local Position when empty.")]
        private Transform customerExitPoint;
        /// <summary>
        /// Works as the counterpart of the arrival list: order matters, and the first entry is the
        /// point walked to right after the desk's Approach point.
        /// </summary>
        [SerializeField]
        [Tooltip("Ordered departure route. When at least one point is assigned, customers leave their PC through Approach and then follow these points in list order, without automatic aisle segments.")]
        private List<Transform> customerExitPathPoints = new List<Transform>();
        /// <summary>
        /// With the mirror option enabled, the default -820 yields a second aisle at +820, since
        /// mirroring around local X zero negates the value.
        /// </summary>
        [SerializeField]
        [Tooltip("CafeWorld local-space X coordinate used as the primary aisle when no scene marker is assigned.")]
        private float customerAisleLocalX = -820f;
        [SerializeField]
        [Tooltip("Scene marker used as the primary CafeWorld customer aisle X reference. Falls back to Customer Aisle Local X when empty.")]
        private Transform customerAislePoint;
        [SerializeField]
        [Tooltip("When enabled, customers can also use a second aisle mirrored from the primary aisle around CafeWorld local X zero.")]
        private bool includeMirroredCustomerAisle;
        /// <summary>
        /// These markers add to the primary aisle and the optional mirrored aisle rather than
        /// replacing them. The closest-to-approach choice means a marker placed nearer a desk row
        /// pulls that row's customers onto it.
        /// </summary>
        [SerializeField]
        [Tooltip("Optional extra CafeWorld aisle markers. Customers choose the aisle closest to their assigned PC approach point.")]
        private List<Transform> additionalCustomerAislePoints = new List<Transform>();
        /// <summary>
        /// Example with the defaults: 3 lanes spaced 28 units apart span 56 local units from the
        /// first lane to the last, so actors spread across that width instead of sharing one line.
        /// </summary>
        [SerializeField]
        [Min(1f)]
        [Tooltip("Number of deterministic walking lanes used around each customer aisle to reduce actor overlap.")]
        private int customerPathLaneCount = 3;
        [SerializeField]
        [Min(0f)]
        [Tooltip("Local-space distance between customer walking lanes around the aisle.")]
        private float customerPathLaneSpacing = 28f;
        /// <summary>
        /// Example: with the default (0, -130) and a seat at local (200, 40), the stand point is
        /// (200, -90), i.e. 130 units below the seat.
        /// </summary>
        [SerializeField]
        [Tooltip("Local offset from the seated position to the point where the customer stands before sitting or after standing up.")]
        private Vector2 customerStandOffsetFromSeat = new Vector2(0f, -130f);
        /// <summary>
        /// The default 0 puts the row corridor at the same Y as the stand point, so a customer
        /// reaches the stand height before turning into the desk.
        /// </summary>
        [SerializeField]
        [Tooltip("Local-space Y offset from the customer stand point used as the row corridor before turning into the desk.")]
        private float customerRowCorridorOffsetFromStand;
        /// <summary>
        /// The default zero offset makes the seat coincide with the slot's spawn position.
        /// </summary>
        [SerializeField]
        [Tooltip("Local offset from a CafeWorld PC slot spawn position to the customer seat position.")]
        private Vector2 customerSeatOffset = Vector2.zero;
        /// <summary>
        /// Null selects the test-scene fallback the tooltip lists, so a production scene missing
        /// this reference silently falls back to 15 seats and the default path lists.
        /// </summary>
        [SerializeField]
        [Tooltip("Hall stage view of this cafe (scene-local). Its opened hall seats pick the customer routes and Canteen machines, and a table is shown only once its room is opened. Empty = 15 seats, every unlocked table shown (first hall only): the path lists above and the vending corner, as in test scenes.")]
        private CafeHallStageView hallStageView;
        /// <summary>
        /// Example of the last-match rule: with entry A (slots 0 to 9, from 0 hall seats) and later
        /// entry B (slots 0 to 9, from 10 hall seats), 12 opened seats match both and B is used,
        /// while 8 seats match only A. Adding an entry therefore changes behaviour only for entries
        /// listed before it.
        /// </summary>
        [SerializeField]
        [Tooltip("Room routes. The LAST entry whose slot range contains the desk's slot and whose From Hall Seats is at or below the opened hall seats is used. No match = the Customer Entry/Exit Path Points and the vending corner machine.")]
        private List<CafeWorldCustomerRoute> customerRoutes;
        /// <summary>
        /// Order matters: a customer joins at the nearest segment and then moves only toward the
        /// end of the list, so the last entry should be the final exit point.
        /// </summary>
        [SerializeField]
        [Tooltip("Ordered way out for a customer whose session ends during a Canteen trip inside a Canteen Exit Join Area (e.g. LanAisle, LanDoor, Aisle_2, Aisle_1, Aisle, Exit). The customer joins it at the nearest segment and never walks back along it. Used only while a room route matches.")]
        private List<Transform> canteenExitPoints;
        /// <summary>
        /// Each Rect is an axis-aligned x, y, width, height box measured in the CafeWorld root's
        /// local units, so a world-space coordinate must be converted into that space before
        /// testing against these areas.
        /// </summary>
        [SerializeField]
        [Tooltip("Areas in this view's local space (the CafeWorld root's, not world space) in which a customer leaving during a Canteen trip walks onto the nearest Canteen Exit Points segment and follows it. Elsewhere it walks back along its trip path to its desk's Approach point and takes its route's exit points. Defaults: hall, LAN room upper part, LAN doorway column, corner-to-LAN passage (the LAN front corridor is left out so front-row leavers never cut through the islands).")]
        private List<Rect> canteenExitJoinAreas;
        /// <summary>
        /// The default 6.0 units per second is well above the 3.6 walk-frame reference speed below,
        /// so this limit only rejects trips whose legs would need an unusually fast walk.
        /// </summary>
        [SerializeField]
        [Min(0.5f)]
        [Tooltip("Fastest walk a Canteen trip may need (units per second) while no customer sim is bound. With a game running the limit is the top of the customer walk speed band (Balance Config) plus 10 %. A trip whose out or back leg would need more is not walked: the customer stays seated, as when no machine is shown.")]
        private float maxTripWalkSpeed = 6.0f;
        /// <summary>
        /// Read as a factor, 1.1 raises a speed limit by 10 %: a walk speed band topping out at 3.5
        /// units per second gives a limit of 3.85.
        /// </summary>
        private const float TripWalkSpeedTolerance = 1.1f;
        /// <summary>
        /// Example: at 3.6 units per second walk frames play at their authored rate. At 7.2 units
        /// per second the frame time halves, and any faster walk stays capped at that half.
        /// </summary>
        [SerializeField]
        [Min(0.1f)]
        [Tooltip("Walk speed (units per second) at which customer walk frames play at their own frame rate. Faster walks play them faster, down to half the frame time. 3.6 keeps every first-hall walk (fastest leg 3.53 u/s) as it is.")]
        private float customerWalkFrameReferenceSpeed = 3.6f;
        /// <summary>
        /// A non-empty list disables child discovery entirely, so a marker missing from a non-empty
        /// list is never used even if it sits under this object.
        /// </summary>
        [SerializeField]
        [Tooltip("Explicit CafeWorld PC slot marker components. Assign each scene slot marker here; automatic child discovery is used only while this list is empty.")]
        private List<CafeWorldPcSlotMarker> slotMarkers;
        /// <summary>
        /// Enabled by default; turning it off shows world PCs even in slots the current network
        /// capacity does not allow.
        /// </summary>
        [SerializeField]
        [Tooltip("When enabled, world PCs in slots hidden by current network capacity are not shown.")]
        private bool hideLockedSlots = true;
        /// <summary>
        /// Off by default. When on, each slot is reported at most once because the warned-slot sets
        /// further below remember which slots already logged.
        /// </summary>
        [SerializeField]
        [Tooltip("Logs one warning per CafeWorld slot that has no spawn point, prefab, or scene PC template.")]
        private bool warnMissingPcVisuals;
        /// <summary>
        /// Base offset for every dynamic order. Role offsets below are added within a slot, so
        /// changing this shifts the whole CafeWorld stack without changing its inner order.
        /// </summary>
        [SerializeField]
        [Tooltip("Base SpriteRenderer sorting order used by CafeWorld dynamic depth sorting.")]
        private int worldSortingBaseOrder = 100;
        /// <summary>
        /// At 20 steps per unit, two objects half a unit apart in Y already differ by 10 sorting
        /// steps before role offsets are added.
        /// </summary>
        [SerializeField]
        [Min(1f)]
        [Tooltip("Sorting order steps applied for each CafeWorld Y unit. Lower world Y renders in front.")]
        private float worldSortingUnitsPerY = 20f;
        /// <summary>
        /// Within a slot the role offsets rank table 20, PC 40, seated customer 50, chair 80 and
        /// walking customer 90. A seated customer thus draws over the PC and under the chair, and a
        /// walking customer over all three.
        /// </summary>
        [SerializeField]
        [Tooltip("Role offset for desk/table furniture inside one CafeWorld PC slot.")]
        private int tableSortingOffset = 20;
        [SerializeField]
        [Tooltip("Role offset for rendered PC objects inside one CafeWorld PC slot.")]
        private int pcSortingOffset = 40;
        [SerializeField]
        [Tooltip("Role offset for seated customers inside one CafeWorld PC slot. Should stay above the PC and below the chair.")]
        private int seatedCustomerSortingOffset = 50;
        [SerializeField]
        [Tooltip("Role offset for chair furniture inside one CafeWorld PC slot.")]
        private int chairSortingOffset = 80;
        [SerializeField]
        [Tooltip("Role offset for customers while they are walking through CafeWorld.")]
        private int walkingCustomerSortingOffset = 90;
        [SerializeField]
        [Tooltip("Role offset for world-space CafeView money feedback. Kept above the PC and below seated customers.")]
        private int moneySortingOffset = 25;
        /// <summary>
        /// Padding is added to each side of the rendered bounds; with the default 18 units, a
        /// 100-unit-wide PC becomes a 136-unit-wide click target.
        /// </summary>
        [SerializeField]
        [Tooltip("Extra world-space padding applied around each rendered CafeWorld PC for RawImage click hit testing.")]
        private Vector2 pcHitPadding = new Vector2(18f, 18f);
        /// <summary>
        /// A half-size is measured from the centre, so the default (64, 76) gives a 128 by 152 hit
        /// box.
        /// </summary>
        [SerializeField]
        [Tooltip("Fallback half-size used for click hit testing if a PC visual has no renderer bounds.")]
        private Vector2 fallbackPcHitHalfSize = new Vector2(64f, 76f);
        [SerializeField]
        [Tooltip("World-space offset from the rendered PC top edge where Cafe View money tags should appear.")]
        private Vector2 feedbackWorldOffset = new Vector2(0f, 8f);
        /// <summary>
        /// Given in sprite pixels rather than world units, so the visible lift stays the same size
        /// regardless of the sprite's pixels-per-unit setting.
        /// </summary>
        [SerializeField]
        [Tooltip("Sprite-pixel lift applied to the hovered Cafe View PC so it visibly perks up. Cleared when the pointer leaves.")]
        private Vector2 pcHoverLiftPixels = new Vector2(0f, 2f);
        /// <summary>
        /// The default (1, -1) moves the PC one sprite pixel right and one down while a click is
        /// held.
        /// </summary>
        [SerializeField]
        [Tooltip("Sprite-pixel offset applied to a PC while a manual click press is held. Down-right mimics a hardware button press.")]
        private Vector2 pcUseFeedbackPressPixels = new Vector2(1f, -1f);
        /// <summary>
        /// Min(0.01) keeps the press from collapsing to zero time when edited in the inspector.
        /// </summary>
        [SerializeField]
        [Min(0.01f)]
        [Tooltip("Seconds the PC stays pressed after a manual click before snapping back.")]
        private float pcUseFeedbackPressSeconds = 0.12f;
        /// <summary>
        /// If empty, a root is created under CafeWorld at runtime, so the scene does not need to
        /// provide one.
        /// </summary>
        [SerializeField]
        [Tooltip("World-space root for pooled Cafe View money bursts. Created under CafeWorld when empty.")]
        private Transform moneyBillRoot;
        /// <summary>
        /// The pool holds 48 bursts while at most 24 may be active, leaving spare items so reaching
        /// the active cap recycles the oldest burst instead of growing the pool.
        /// </summary>
        [SerializeField]
        [Min(1f)]
        [Tooltip("Number of world-space Cafe View money bursts kept in the pool.")]
        private int moneyBillPoolSize = 48;
        [SerializeField]
        [Min(1f)]
        [Tooltip("Maximum simultaneous world-space money bursts. The oldest active item is reused when this cap is reached.")]
        private int maxActiveMoneyBillBursts = 24;
        /// <summary>
        /// Conversion for every field marked as old UI-pixel tuning. Example: a 24-pixel landing
        /// offset becomes 0.24 world units at the default 0.01.
        /// </summary>
        [SerializeField]
        [Min(0.0001f)]
        [Tooltip("World units used for one old UI pixel of the money burst tuning.")]
        private float moneyBillWorldUnitsPerUiPixel = 0.01f;
        [SerializeField]
        [Tooltip("World-space offset from the rendered PC feedback point where banknotes start.")]
        private Vector2 moneyBillOriginOffset = new Vector2(0f, 2f);
        /// <summary>
        /// At the default conversion, 24 old UI pixels shift the spawn point by 0.24 world units:
        /// left for front layouts, right for back layouts.
        /// </summary>
        [SerializeField]
        [Min(0f)]
        [Tooltip("Horizontal spawn correction in the old UI-pixel tuning scale. Front layouts move left; back layouts move right.")]
        private float moneyBillLayoutSpawnHorizontalOffset = 24f;
        /// <summary>
        /// 30 old UI pixels equal 0.3 world units of extra lift for back-layout bursts at the
        /// default conversion.
        /// </summary>
        [SerializeField]
        [Min(0f)]
        [Tooltip("Extra upward spawn offset for back-layout money bursts, expressed in the old UI-pixel tuning scale.")]
        private float backLayoutMoneyBillSpawnYOffset = 30f;
        /// <summary>
        /// Example: 0.5 starts bursts at the vertical middle of the rendered PC bounds; 0 would
        /// start them at the bottom edge.
        /// </summary>
        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("Vertical point inside the rendered PC bounds where Cafe View money bursts begin. 0 is bottom, 1 is top.")]
        private float moneyBillSpawnBoundsVerticalPercent = 0.5f;
        [SerializeField]
        [Tooltip("Small world-space start jitter around the burst origin.")]
        private Vector2 moneyBillStartJitter = new Vector2(1.2f, 1.1f);
        /// <summary>
        /// At the default conversion the landing ellipse radii (38, 24) become (0.38, 0.24) world
        /// units, so notes scatter wider than they scatter deep.
        /// </summary>
        [SerializeField]
        [Tooltip("World-space landing radius, expressed in the old UI-pixel tuning scale.")]
        private Vector2 moneyBillLandingRadius = new Vector2(38f, 24f);
        [SerializeField]
        [Tooltip("World-space y offset for the landing ellipse, expressed in the old UI-pixel tuning scale.")]
        private float moneyBillLandingYOffset = 24f;
        /// <summary>
        /// The default 6 is a quarter of the front-layout 24, so back-layout notes land closer to
        /// their start height.
        /// </summary>
        [SerializeField]
        [Tooltip("Landing Y offset for back-layout money bursts, expressed in the old UI-pixel tuning scale.")]
        private float backLayoutMoneyBillLandingYOffset = 6f;
        /// <summary>
        /// A range from which a height is taken: 14 to 24 old UI pixels, i.e. 0.14 to 0.24 world
        /// units at the default conversion.
        /// </summary>
        [SerializeField]
        [Tooltip("Ballistic arc height range for near-to-far currency throws, expressed in the old UI-pixel tuning scale.")]
        private Vector2 moneyBillArcHeight = new Vector2(14f, 24f);
        /// <summary>
        /// x is the shortest and y the longest flight, 0.22 to 0.36 seconds with the defaults.
        /// </summary>
        [SerializeField]
        [Tooltip("Flight duration range before money reaches its landing point.")]
        private Vector2 moneyBillFlightSeconds = new Vector2(0.22f, 0.36f);
        [SerializeField]
        [Min(0f)]
        [Tooltip("Short settle/bounce duration after money reaches its landing point.")]
        private float moneyBillSettleSeconds = 0.68f;
        [SerializeField]
        [Tooltip("Hold duration range before money starts fading.")]
        private Vector2 moneyBillHoldSeconds = new Vector2(0.55f, 1.05f);
        /// <summary>
        /// 1 lets random scatter use the full horizontal landing radius; 0 would drop every note on
        /// the centre line.
        /// </summary>
        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("How much of the horizontal landing radius random currency scatter may use.")]
        private float moneyBillFanStrength = 1f;
        /// <summary>
        /// Per-note scale drawn from 3.8 to 4.3. With the manual scale multiplier of 1.12, the
        /// upper end becomes about 4.82.
        /// </summary>
        [SerializeField]
        [Tooltip("Random scale range applied per loose banknote.")]
        private Vector2 moneyBillScaleRange = new Vector2(3.8f, 4.3f);
        [SerializeField]
        [Min(0f)]
        [Tooltip("Small settle bounce height after money lands, expressed in the old UI-pixel tuning scale.")]
        private float moneyBillSettleBounceHeight = 9f;
        [SerializeField]
        [Tooltip("Short local slide distance after money impacts the desk, expressed in the old UI-pixel tuning scale.")]
        private Vector2 moneyBillImpactSlideDistance = new Vector2(7.5f, 3.5f);
        /// <summary>
        /// 0.13 is a fraction of scale, so a note briefly squashes to about 87 % on impact.
        /// </summary>
        [SerializeField]
        [Min(0f)]
        [Tooltip("Temporary squash applied when money hits the landing point.")]
        private float moneyBillImpactSquash = 0.13f;
        [SerializeField]
        [Min(0f)]
        [Tooltip("Extra rotation overshoot applied at impact before money settles.")]
        private float moneyBillRotationOvershootDegrees = 14f;
        [SerializeField]
        [Min(0f)]
        [Tooltip("Small damped rotation wobble after impact.")]
        private float moneyBillWobbleDegrees = 8f;
        [SerializeField]
        [Min(0f)]
        [Tooltip("Fade duration at the end of each money piece lifetime.")]
        private float moneyBillFadeSeconds = 0.5f;
        [SerializeField]
        [Min(0f)]
        [Tooltip("Seconds for each money piece to pop from small to full scale.")]
        private float moneyBillPopSeconds = 0.14f;
        [SerializeField]
        [Min(0f)]
        [Tooltip("Maximum random start delay between money pieces in a burst.")]
        private float moneyBillMaxStartDelaySeconds = 0.18f;
        /// <summary>
        /// Example: a 24-pixel arc becomes 28.8 old UI pixels for manual income at the default 1.2.
        /// </summary>
        [SerializeField]
        [Min(0.01f)]
        [Tooltip("Manual income arc multiplier. Values above 1 make manual money pop slightly higher.")]
        private float manualMoneyBillArcMultiplier = 1.2f;
        /// <summary>
        /// Example: the longest 0.36-second flight shortens to about 0.295 seconds for manual
        /// income at the default 0.82.
        /// </summary>
        [SerializeField]
        [Min(0.01f)]
        [Tooltip("Manual income flight multiplier. Values below 1 make manual money snap faster.")]
        private float manualMoneyBillFlightMultiplier = 0.82f;
        [SerializeField]
        [Min(0.01f)]
        [Tooltip("Manual income scale multiplier for a slightly richer pop.")]
        private float manualMoneyBillScaleMultiplier = 1.12f;
        /// <summary>
        /// Bursts for one PC are rate-limited: with 0.28 seconds, three earnings arriving 0.1
        /// seconds apart produce one burst carrying their combined amount rather than three.
        /// </summary>
        [SerializeField]
        [Min(0.01f)]
        [Tooltip("Minimum interval between money bill bursts for the same PC. Earnings received during the interval are aggregated.")]
        private float moneyBillSpawnIntervalSeconds = 0.28f;
        [SerializeField]
        [Tooltip("Banknote drop shadow color.")]
        private Color moneyBillShadowColor = new Color(0.01f, 0.02f, 0.01f, 0.72f);
        /// <summary>
        /// The tint multiplies the sprite colour, so fading toward white returns the note to its
        /// unmodified colours when the pop ends.
        /// </summary>
        [SerializeField]
        [Tooltip("Brief warm tint applied at pop-in. Fades to white over the pop window.")]
        private Color moneyBillWarmTint = new Color(1.00f, 0.96f, 0.84f, 1f);
        /// <summary>
        /// The default 0 makes every banknote in a burst begin fading at its scheduled time, with
        /// no stagger.
        /// </summary>
        [SerializeField]
        [Min(0f)]
        [Tooltip("Maximum random offset added to each banknote's fade start.")]
        private float moneyBillFadeJitterSeconds = 0f;
        /// <summary>
        /// The default 0 starts a Canteen sale burst at the bottom edge of the machine's sprite
        /// bounds.
        /// </summary>
        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("Vertical point inside a vending machine's sprite bounds where the money burst of a Canteen sale begins. 0 is bottom, 1 is top.")]
        private float vendingMachineMoneySpawnBoundsVerticalPercent;
        /// <summary>
        /// At the default conversion, -64 old UI pixels put the landing 0.64 world units below the
        /// start point, so notes fall rather than rise.
        /// </summary>
        [SerializeField]
        [Tooltip("Landing Y offset of the money burst over a vending machine, expressed in the old UI-pixel tuning scale (negative = below the start point).")]
        private float vendingMachineMoneyLandingYOffset = -64f;
        /// <summary>
        /// The header starts a separate inspector group for the floating money text settings.
        /// </summary>
        [Header("Money Text Feedback")]
        [SerializeField]
        [Tooltip("Shows a Dashboard-style floating income text above Cafe View PCs alongside the currency burst.")]
        private bool worldMoneyTagEnabled = true;
        /// <summary>
        /// As with banknotes, 24 pooled texts against 18 allowed active leaves spares, and the
        /// oldest active text is reused at the cap.
        /// </summary>
        [SerializeField]
        [Min(1f)]
        [Tooltip("Number of Cafe View money text objects kept in the pool.")]
        private int worldMoneyTagPoolSize = 24;
        [SerializeField]
        [Min(1f)]
        [Tooltip("Maximum simultaneous Cafe View money texts. The oldest active item is reused when this cap is reached.")]
        private int maxActiveWorldMoneyTags = 18;
        [SerializeField]
        [Tooltip("World-space canvas sorting order for Cafe View money texts. Keep above all CafeWorld sprite sorting orders.")]
        private int worldMoneyTagSortingOrder = 500;
        [SerializeField]
        [Min(0.01f)]
        [Tooltip("Extra size multiplier on Cafe View money texts, applied on top of the money burst UI-pixel scale.")]
        private float worldMoneyTagPixelScale;
        /// <summary>
        /// Screen-pixel offsets: with (32, -100) the text starts 32 pixels right of and 100 pixels
        /// below the burst origin on the y axis.
        /// </summary>
        [SerializeField]
        [Tooltip("Screen-pixel offset from the money burst origin where customer income texts start.")]
        private Vector2 worldMoneyTagBaseOffset = new Vector2(32f, -100f);
        [SerializeField]
        [Tooltip("Screen-pixel offset from the money burst origin where manual click texts start.")]
        private Vector2 manualWorldMoneyTagBaseOffset = new Vector2(30f, -112f);
        [SerializeField]
        [Tooltip("Small random screen-pixel spawn scatter around the money text start point.")]
        private Vector2 worldMoneyTagSpawnScatter = new Vector2(8f, 3f);
        /// <summary>
        /// The symmetric default range lets drift go either way, up to 9 pixels per second left or
        /// right.
        /// </summary>
        [SerializeField]
        [Tooltip("Small horizontal drift speed range in screen pixels per second.")]
        private Vector2 worldMoneyTagHorizontalSpeed = new Vector2(-9f, 9f);
        /// <summary>
        /// With 34 to 42 pixels per second over the 1.6-second customer lifetime, a text rises
        /// roughly 54 to 67 pixels before the arc height is added.
        /// </summary>
        [SerializeField]
        [Tooltip("Upward drift speed range in screen pixels per second.")]
        private Vector2 worldMoneyTagUpwardSpeed = new Vector2(34f, 42f);
        [SerializeField]
        [Tooltip("Random start rotation range in degrees. The text settles back to zero rotation.")]
        private Vector2 worldMoneyTagRotationDegrees = new Vector2(-6f, -6f);
        /// <summary>
        /// With the 0.55-second end fade, a customer income text stays fully visible for the first
        /// 1.05 seconds.
        /// </summary>
        [SerializeField]
        [Min(0.05f)]
        [Tooltip("Seconds each customer income text remains visible.")]
        private float worldMoneyTagLifetimeSeconds = 1.6f;
        [SerializeField]
        [Min(0f)]
        [Tooltip("Fade duration at the end of the customer income text lifetime.")]
        private float worldMoneyTagFadeSeconds = 0.55f;
        /// <summary>
        /// Pop, then settle: scale goes 1.14 to 0.96 over 0.2 seconds and then back to 1 over 0.22
        /// seconds, about 0.42 seconds in all with the defaults.
        /// </summary>
        [SerializeField]
        [Min(1f)]
        [Tooltip("Scale used at the start of the short money text pop.")]
        private float worldMoneyTagPopScale = 1.14f;
        [SerializeField]
        [Min(0f)]
        [Tooltip("Seconds for the money text to settle from its pop scale.")]
        private float worldMoneyTagPopSeconds = 0.2f;
        [SerializeField]
        [Min(0.01f)]
        [Tooltip("Slight squeeze scale used after the initial pop before returning to normal.")]
        private float worldMoneyTagSettleScale = 0.96f;
        [SerializeField]
        [Min(0f)]
        [Tooltip("Seconds for the money text to return from settle scale to normal scale.")]
        private float worldMoneyTagSettleSeconds = 0.22f;
        [SerializeField]
        [Min(0f)]
        [Tooltip("Extra upward arc height over the customer income text drift path, in screen pixels.")]
        private float worldMoneyTagArcHeight = 16f;
        /// <summary>
        /// Both font and material are optional; leaving either unassigned uses the TextMeshPro
        /// default.
        /// </summary>
        [SerializeField]
        [Tooltip("Optional pixel TextMeshPro font for Cafe View money texts. Uses the TMP default font when unassigned.")]
        private TMP_FontAsset worldMoneyTagFont;
        [SerializeField]
        [Tooltip("Optional TMP material preset for Cafe View money text readability. Uses the TMP default material when unassigned.")]
        private Material worldMoneyTagTextMaterial;
        [SerializeField]
        [Tooltip("Font style used by Cafe View money texts.")]
        private FontStyles worldMoneyTagFontStyle = FontStyles.Bold;
        [SerializeField]
        [Min(1f)]
        [Tooltip("Font size in screen pixels used by customer income texts.")]
        private float worldMoneyTagFontSize = 20f;
        [SerializeField]
        [Tooltip("Money text panel size in screen pixels for customer income.")]
        private Vector2 worldMoneyTagSize = new Vector2(140f, 32f);
        [SerializeField]
        [Tooltip("Customer income text color.")]
        private Color worldMoneyTagTextColor = new Color(0.945f, 0.928f, 0.812f, 1f);
        [SerializeField]
        [Tooltip("Customer income text shadow color.")]
        private Color worldMoneyTagTextShadowColor = new Color(0.02f, 0.025f, 0.02f, 0.92f);
        [SerializeField]
        [Tooltip("Offset applied to the money text shadow, in screen pixels.")]
        private Vector2 worldMoneyTagTextShadowOffset = new Vector2(1f, -1f);
        [SerializeField]
        [Tooltip("Win98 money text background color for customer income.")]
        private Color worldMoneyTagBackgroundColor = new Color(0.03f, 0.05f, 0.035f, 0.82f);
        [SerializeField]
        [Tooltip("One-pixel money text border color for customer income.")]
        private Color worldMoneyTagBorderColor = new Color(0.58f, 0.61f, 0.48f, 1f);
        [SerializeField]
        [Tooltip("Drop shadow color behind the money text panel.")]
        private Color worldMoneyTagPanelShadowColor = new Color(0f, 0f, 0f, 0.35f);
        [SerializeField]
        [Tooltip("Small top-left Win98 highlight line color for the money text panel.")]
        private Color worldMoneyTagHighlightColor = new Color(0.9f, 0.94f, 0.82f, 0.18f);
        /// <summary>
        /// Manual texts run the same pop and settle as customer texts but tighter: 1.18 to 0.98
        /// over 0.16 seconds, then back to 1 over 0.16 seconds.
        /// </summary>
        [SerializeField]
        [Min(1f)]
        [Tooltip("Pop scale used by manual click money texts.")]
        private float manualWorldMoneyTagPopScale = 1.18f;
        [SerializeField]
        [Min(0f)]
        [Tooltip("Seconds for the manual money text to settle from its pop scale.")]
        private float manualWorldMoneyTagPopSeconds = 0.16f;
        [SerializeField]
        [Min(0.01f)]
        [Tooltip("Settle scale used by the manual money text after the initial pop.")]
        private float manualWorldMoneyTagSettleScale = 0.98f;
        [SerializeField]
        [Min(0f)]
        [Tooltip("Seconds for the manual money text to return from settle scale to normal.")]
        private float manualWorldMoneyTagSettleSeconds = 0.16f;
        /// <summary>
        /// With the 0.35-second end fade, a manual click text is fully visible for its first 0.57
        /// seconds, shorter than a customer income text.
        /// </summary>
        [SerializeField]
        [Min(0.05f)]
        [Tooltip("Lifetime in seconds for a manual click money text.")]
        private float manualWorldMoneyTagLifetimeSeconds = 0.92f;
        [SerializeField]
        [Min(0f)]
        [Tooltip("Fade duration at the end of the manual money text lifetime.")]
        private float manualWorldMoneyTagFadeSeconds = 0.35f;
        [SerializeField]
        [Min(0f)]
        [Tooltip("Extra upward arc height for the manual money text drift path, in screen pixels.")]
        private float manualWorldMoneyTagArcHeight = 22f;
        [SerializeField]
        [Min(1f)]
        [Tooltip("Font size in screen pixels used by manual click money texts.")]
        private float manualWorldMoneyTagFontSize = 22f;
        [SerializeField]
        [Tooltip("Money text panel size in screen pixels for manual clicks.")]
        private Vector2 manualWorldMoneyTagSize = new Vector2(160f, 36f);
        [SerializeField]
        [Tooltip("Manual click money text color.")]
        private Color manualWorldMoneyTagTextColor = new Color(0.72f, 1f, 0.68f, 1f);
        [SerializeField]
        [Tooltip("Manual click money text shadow color.")]
        private Color manualWorldMoneyTagTextShadowColor = new Color(0.02f, 0.025f, 0.02f, 0.92f);
        [SerializeField]
        [Tooltip("Manual click money text background color.")]
        private Color manualWorldMoneyTagBackgroundColor = new Color(0.02f, 0.07f, 0.035f, 0.86f);
        [SerializeField]
        [Tooltip("Manual click money text border color.")]
        private Color manualWorldMoneyTagBorderColor = new Color(0.75f, 1f, 0.66f, 1f);
        /// <summary>
        /// Runtime state from here on is not serialized. Each readonly collection keeps one
        /// instance for the component's lifetime, so it is cleared and refilled rather than
        /// replaced.
        /// </summary>
        private readonly List<CafeWorldPcSlotBinding> slotBindings = new List<CafeWorldPcSlotBinding>();
        private readonly List<CafeWorldPcTableBinding> tableBindings = new List<CafeWorldPcTableBinding>();
        /// <summary>
        /// Holds disposable handles; disposing each one ends its subscription, so any kept here
        /// stay active until disposed.
        /// </summary>
        private readonly List<IDisposable> runtimeSubscriptions = new List<IDisposable>();
        /// <summary>
        /// Keeping the Coroutine handle per key lets that coroutine be passed to StopCoroutine
        /// later.
        /// </summary>
        private readonly Dictionary<int, Coroutine> pcUseFeedbackRoutines = new Dictionary<int, Coroutine>();
        /// <summary>
        /// Maps a customer id to its actor. A Dictionary holds at most one actor per id, and adding
        /// an existing key with Add throws.
        /// </summary>
        private readonly Dictionary<int, CafeWorldCustomerActorView> customerActorsById = new Dictionary<int, CafeWorldCustomerActorView>();
        /// <summary>
        /// Reusable actors sit here between uses. The prewarm size comes from
        /// customerActorPoolSize, and the list can grow beyond it.
        /// </summary>
        private readonly List<CafeWorldCustomerActorView> customerActorPool = new List<CafeWorldCustomerActorView>();
        private readonly List<CafeWorldMoneyBillBurst> moneyBillPool = new List<CafeWorldMoneyBillBurst>();
        private readonly List<CafeWorldTraitPopup> traitPopupPool = new List<CafeWorldTraitPopup>();
        private readonly List<PendingMoneyBillBurst> pendingMoneyBillBursts = new List<PendingMoneyBillBurst>();
        /// <summary>
        /// A separate id list allows removals from customerActorsById after enumerating it, because
        /// changing a Dictionary during foreach throws InvalidOperationException.
        /// </summary>
        private readonly List<int> customerActorRemovalBuffer = new List<int>();
        private readonly List<int> customerTripFinishBuffer = new List<int>();
        private readonly List<float> customerAisleXBuffer = new List<float>();
        private readonly List<Vector3> customerAislePointBuffer = new List<Vector3>();
        private readonly List<Vector3> customerConfiguredPathBuffer = new List<Vector3>();
        private readonly List<Vector3> customerRoutePointBuffer = new List<Vector3>();
        private readonly List<Vector3> customerTripRetraceBuffer = new List<Vector3>();
        private readonly List<CafeWorldVendingMachineView> vendingMachineBuffer = new List<CafeWorldVendingMachineView>();
        /// <summary>
        /// The cache is meaningful only while vendingMachineCacheValid is true. That flag starts
        /// false, so the cache counts as stale until it is first filled.
        /// </summary>
        private readonly List<CafeWorldVendingMachineView> vendingMachineCache = new List<CafeWorldVendingMachineView>();
        private bool vendingMachineCacheValid;
        /// <summary>
        /// Because this is a HashSet, a customer id is recorded at most once no matter how often
        /// its trip is found too fast.
        /// </summary>
        private readonly HashSet<int> tooFastTripCustomerIds = new HashSet<int>();
        private readonly List<int> visibleTableSlotBaseBuffer = new List<int>();
        private readonly CafeWorldTableShownTracker tableShownTracker = new CafeWorldTableShownTracker();
        private readonly HashSet<int> customerSeatForegroundSlots = new HashSet<int>();
        /// <summary>
        /// The warned-slot sets make warnings once-only per slot: HashSet.Add returns false for a
        /// slot already present.
        /// </summary>
        private readonly HashSet<int> warnedMissingVisualSlots = new HashSet<int>();
        private readonly HashSet<int> warnedMissingScreenSlots = new HashSet<int>();
        private readonly HashSet<int> warnedFallbackScreenSlots = new HashSet<int>();
        private readonly HashSet<int> warnedMissingMouseFramesSlots = new HashSet<int>();
        private PcVisualDefaultsProvider visualDefaultsProvider;
        private InternetCafeGameRoot subscribedGameRoot;
        private ICafeHallOpenedStageSource subscribedOpenedStageSource;
        private InternetCafeGameContext context;
        private CafeWorldCurrencySpriteCatalog moneyCurrencySpriteCatalog;
        private readonly List<CafeWorldFloatingMoneyText> worldMoneyTagPool = new List<CafeWorldFloatingMoneyText>();
        private Canvas worldMoneyTagCanvas;
        /// <summary>
        /// Counters start at 0 and only matter relative to later values.
        /// </summary>
        private int worldMoneyTagSpawnSequence;
        private bool hasActiveWorldMoneyTags;
        private int moneyBillSpawnSequence;
        /// <summary>
        /// -1 is never a valid list index, so no PC is hover-lifted until a real slot index is
        /// stored.
        /// </summary>
        private int hoverLiftSlotIndex = -1;
        /// <summary>
        /// Same -1 convention: no slot is selected for a screen pick until a real index is stored.
        /// </summary>
        private int screenPickSlotIndex = -1;
        /// <summary>
        /// Null until assigned; invoking a null delegate throws NullReferenceException, so it must
        /// be checked before each call.
        /// </summary>
        private Func<string, bool> canPlayLicenceOnScreenPickSlot;
        private readonly CafeWorldPcScreenUsage screenUsage = new CafeWorldPcScreenUsage();
        private CafeWorldResearchPropsView researchPropsView;
        private bool hasActiveMoneyBillBursts;
        /// <summary>
        /// Starts false; the name points to a once-only warning for the no-slot case, like the
        /// per-slot sets above.
        /// </summary>
        private bool warnedNoSlots;
    }
}
