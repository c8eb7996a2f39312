using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// Sprites and animation speed for the research props, loaded from Resources. Optional: callers check HasCooler and HasLostItems before using the art.
    /// </summary>
    [CreateAssetMenu(fileName = "CafeWorldResearchPropsTheme", menuName = "Internet Cafe Idle/Cafe World/Research Props Theme")]
    public sealed class CafeWorldResearchPropsTheme : ScriptableObject
    {
        /// <summary>
        /// Path is relative to a Resources folder. Load returns null when no asset sits there,
        /// which is why every use of the theme is optional.
        /// </summary>
        public const string ResourcePath = "InternetCafeIdle/CafeWorldResearchPropsTheme";

        [Header("Water Cooler")]
        [SerializeField]
        [Tooltip("Idle cooler sprite (Sprites/CafeView/Automats/water_dispenser_base). Also used to find the hall's decorative dispenser, which is hidden while the working cooler stands.")]
        private Sprite coolerIdleSprite;

        /// <summary>
        /// May be empty. HasCooler looks only at the idle sprite, so callers must cope with a
        /// cooler that has no dispensing frames.
        /// </summary>
        [SerializeField]
        [Tooltip("Dispensing frames played while a customer stands at the cooler (water_dispenser_animation_0..6).")]
        private Sprite[] coolerDispenseFrames = new Sprite[0];

        [SerializeField]
        [Min(1f)]
        [Tooltip("Dispensing animation speed in frames per second.")]
        private float coolerFramesPerSecond = 8f;

        [Header("Lost & Found")]
        [SerializeField]
        [Tooltip("Desk item sprites in LostItemKind order: walkman, floppy box, pager (Sprites/CafeView/LostAndFound, placeholders until the artist's art).")]
        private Sprite[] lostItemSprites = new Sprite[3];

        public Sprite CoolerIdleSprite => coolerIdleSprite;
        public Sprite[] CoolerDispenseFrames => coolerDispenseFrames;
        /// <summary>
        /// [Min] only clamps in the inspector. This getter clamps again, so a value set any other
        /// way never reads below 1 frame per second.
        /// </summary>
        public float CoolerFramesPerSecond => Mathf.Max(1f, coolerFramesPerSecond);
        public bool HasCooler => coolerIdleSprite != null;

        public bool HasLostItems
        {
            get
            {
                // All three kinds need art. A shorter array or any null entry reports false, even
                // when the other sprites are set.
                if (lostItemSprites == null || lostItemSprites.Length < 3)
                {
                    return false;
                }

                for (int index = 0; index < 3; index++)
                {
                    if (lostItemSprites[index] == null)
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        public Sprite GetLostItemSprite(LostItemKind kind)
        {
            int index = (int)kind;
            // A null array or an out-of-range kind gives null instead of throwing.
            return lostItemSprites != null && index >= 0 && index < lostItemSprites.Length ? lostItemSprites[index] : null;
        }

        public static CafeWorldResearchPropsTheme Load()
        {
            return Resources.Load<CafeWorldResearchPropsTheme>(ResourcePath);
        }
    }

    /// <summary>
    /// Dog Biscuits Tin, a research gift: a tap sends the dog to a seated customer, who gets 60 seconds of extra seat time and the dog's visit line (clv2.cafeworld.dog.visit). At most one visit is live, and a 180-second cooldown starts with each visit.
    /// </summary>
    public sealed class DogBiscuitTin
    {
        private readonly CustomerService customers;
        private readonly ResearchService research;
        private readonly CafeLogDirector cafeLog;
        private float cooldownRemaining;
        /// <summary>
        /// 0 means no visit is live. The guards only accept positive customer ids, so 0 never names
        /// a real visit.
        /// </summary>
        private int visitCustomerId;

        public DogBiscuitTin(CustomerService customers, ResearchService research, CafeLogDirector cafeLog)
        {
            this.customers = customers;
            this.research = research;
            this.cafeLog = cafeLog;
        }

        public bool IsUnlocked => research != null && research.IsGameFeatureUnlocked("DogBiscuits");
        public float CooldownRemaining => cooldownRemaining;
        public int VisitCustomerId => visitCustomerId;
        /// <summary>
        /// Needs both the cooldown to be over and no live visit. A cancelled visit still waits out
        /// the 180 s started by its tap.
        /// </summary>
        public bool IsReady => IsUnlocked && cooldownRemaining <= 0f && visitCustomerId == 0;

        /// <summary>
        /// Starts the visit and the cooldown. Refused while not ready or when the customer has no session with time left.
        /// </summary>
        public bool TryBeginVisit(int customerId)
        {
            // Every check runs before any state changes, so a refused tap leaves the tin as it
            // was.
            if (!IsReady || customerId <= 0 || customers == null || !customers.TryGetSessionByCustomerId(customerId, out CustomerSessionRuntime session) || session.RemainingSeconds <= 0f)
            {
                return false;
            }

            visitCustomerId = customerId;
            // The cooldown starts at the tap, not at arrival, so the dog's walk counts toward the
            // 180 s.
            cooldownRemaining = 180f;
            return true;
        }

        /// <summary>
        /// Lands the gift: one extra minute of seat time and the dog's visit line. Returns false and posts nothing when no visit is live for this customer or the customer has already departed.
        /// </summary>
        public bool CompleteVisit(int customerId)
        {
            if (customerId <= 0 || customerId != visitCustomerId)
            {
                return false;
            }

            // Cleared before the session checks, so a visit to a customer who has already left
            // still ends here. The tin can then become ready once the cooldown runs out.
            visitCustomerId = 0;
            if (customers == null || !customers.TryGetSessionByCustomerId(customerId, out CustomerSessionRuntime session) || !customers.ExtendSession(customerId, 60f))
            {
                return false;
            }

            cafeLog?.PostCustomerLine(session.SlotIndex, "clv2.cafeworld.dog.visit", 0);
            return true;
        }

        /// <summary>
        /// The dog could not reach the customer; frees the visit while the cooldown keeps running.
        /// </summary>
        public void CancelVisit()
        {
            visitCustomerId = 0;
        }

        /// <summary>
        /// Counts the cooldown down.
        /// </summary>
        public void Tick(float deltaTime)
        {
            if (deltaTime <= 0f || cooldownRemaining <= 0f)
            {
                return;
            }

            // Stops at zero instead of going negative.
            cooldownRemaining = cooldownRemaining > deltaTime ? cooldownRemaining - deltaTime : 0f;
        }
    }
}
