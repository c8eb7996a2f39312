/*
 * Drives the Manual Research widget: every frame it reads a UI snapshot from a ResearchService and
 * draws the charge bar, a whole-percent label, a glow whose sweep speeds up with charge and, once
 * the challenge is unlocked, the cursor and zone positions on a timing track. A Load click tests
 * whether the cursor overlaps the success or danger zone and passes both flags to
 * TryLoadManualResearch. It then uses the outcome and the charge before and after to play
 * feedback: a pooled floating tag, a color and scale pulse, and a track shake on Danger. Cached
 * last values let per-frame refreshes skip repeated UI writes, and chargeFlashActive stops band
 * colors from overwriting a pulse.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
	public sealed class ManualResearchView : MonoBehaviour
	{
		/// <summary>
		/// Charge below 0.25 is the Low band, 0.25 through 0.66 inclusive is Medium, and above 0.66
		/// is High. The same bounds decide when a success counts as crossing a threshold and earns
		/// a double pulse.
		/// </summary>
		private const float LowChargeThreshold = 0.25f;
		private const float HighChargeThreshold = 0.66f;
		/// <summary>
		/// Floor for both glow one-way times, enforced by the Min attributes, OnValidate and
		/// RefreshGlowSpeed.
		/// </summary>
		private const float MinimumGlowOneWaySeconds = 0.1f;
		/// <summary>
		/// Tags are created once in InitializeFeedbackPool and never grown; when all eight are
		/// active, the oldest one is reused.
		/// </summary>
		private const int FeedbackPoolSize = 8;
		/// <summary>
		/// Pop, settle, lifetime, fade and arc values are handed to every tag at creation and again
		/// through ApplyConfig on each spawn.
		/// </summary>
		private const float FeedbackPopScale = 1.5f;
		private const float FeedbackPopSeconds = 0.11f;
		private const float FeedbackSettleScale = 0.98f;
		private const float FeedbackSettleSeconds = 0.09f;
		private const float FeedbackLifetimeSeconds = 1.25f;
		private const float FeedbackFadeSeconds = 0.4f;
		private const float FeedbackArcHeight = 14f;
		/// <summary>
		/// The pulse timings are waited with WaitForSecondsRealtime, so a paused or slowed
		/// timeScale does not stretch them.
		/// </summary>
		private const float FeedbackPulseOnSeconds = 0.07f;
		private const float FeedbackPulseOffSeconds = 0.05f;
		/// <summary>
		/// The shake lasts 0.18 s of unscaled time and peaks at 4 px horizontally before fading
		/// out.
		/// </summary>
		private const float FeedbackShakeSeconds = 0.18f;
		private const float FeedbackShakePixels = 4f;
		/// <summary>
		/// Charge counts as full when it is at least 0.9999, and as unchanged when it moved by at
		/// most 0.0001, when choosing feedback text and pulse count.
		/// </summary>
		private const float FeedbackEpsilon = 0.0001f;

		/// <summary>
		/// Looked up once. Materials without this property are rejected by GetOrCreateGlowMaterial,
		/// so the glow only animates on a shader that exposes it.
		/// </summary>
		private static readonly int GlowSweepPhaseOverrideId = Shader.PropertyToID("_SweepPhaseOverride");
		/// <summary>
		/// EnsureActiveResearchTooltip searches for a child with this name, so repeated setup
		/// reuses the hit area instead of adding a second one.
		/// </summary>
		private const string TooltipHitAreaName = "ActiveResearchTooltipHitArea";
		private static readonly Vector2 FeedbackTagSize = new Vector2(180f, 46f);
		private static readonly Color FeedbackPanelShadowColor = new Color32(0, 0, 0, 110);
		private static readonly Color FeedbackHighlightColor = new Color32(255, 255, 255, 180);

		/// <summary>
		/// Three color sets: success (also used for Charged), miss and danger, chosen per spawn in
		/// ApplyFeedbackTagColors. New tags are built with the success set.
		/// </summary>
		private static readonly Color FeedbackSuccessTextColor = new Color32(40, 110, 60, 255);
		private static readonly Color FeedbackSuccessShadowColor = new Color32(20, 60, 30, 170);
		private static readonly Color FeedbackSuccessBackgroundColor = new Color32(255, 250, 200, 255);
		private static readonly Color FeedbackSuccessBorderColor = new Color32(35, 100, 55, 255);

		private static readonly Color FeedbackMissTextColor = new Color32(132, 88, 0, 255);
		private static readonly Color FeedbackMissShadowColor = new Color32(72, 48, 0, 165);
		private static readonly Color FeedbackMissBackgroundColor = new Color32(255, 244, 188, 255);
		private static readonly Color FeedbackMissBorderColor = new Color32(153, 105, 0, 255);

		private static readonly Color FeedbackDangerTextColor = new Color32(188, 0, 0, 255);
		private static readonly Color FeedbackDangerShadowColor = new Color32(92, 0, 0, 170);
		private static readonly Color FeedbackDangerBackgroundColor = new Color32(255, 220, 210, 255);
		private static readonly Color FeedbackDangerBorderColor = new Color32(140, 0, 0, 255);


		/// <summary>
		/// Receives the normalized charge and the fill color. It is also the preferred host for the
		/// tooltip and its transparent hit area.
		/// </summary>
		[Header("Core")]
		[SerializeField]
		[Tooltip("Existing segmented progress bar that displays Manual Research charge.")]
		private Win98ProgressBar chargeBar;

		/// <summary>
		/// Its click handler is attached in OnEnable and detached in OnDisable and OnDestroy. Its
		/// center is the spawn anchor for feedback tags, so without it no tag appears.
		/// </summary>
		[SerializeField]
		[Tooltip("Load button used to charge Manual Research or submit a timing input.")]
		private Button loadButton;

		/// <summary>
		/// Its color and scale at Awake are the base values restored after every pulse. Its font is
		/// copied onto the feedback labels.
		/// </summary>
		[SerializeField]
		[Tooltip("TextMeshPro label that displays the current Manual Research charge as a whole percentage.")]
		private TMP_Text chargePercentText;

		/// <summary>
		/// On first refresh, the image's material is swapped for a runtime copy so the sweep phase
		/// can be written without touching the shared asset.
		/// </summary>
		[Header("Charge Glow")]
		[SerializeField]
		[Tooltip("Image using the 31MakinesiBG material. Its moving glow speeds up with Manual Research charge.")]
		private Image chargeGlowImage;

		/// <summary>
		/// OnValidate keeps this at least as large as the full-charge time, so the glow never slows
		/// down as charge rises.
		/// </summary>
		[SerializeField]
		[Min(MinimumGlowOneWaySeconds)]
		[Tooltip("Seconds the glow takes to cross the Image once when the charge bar is empty. Higher values move slower.")]
		private float emptyChargeGlowOneWaySeconds = 4f;

		[SerializeField]
		[Min(MinimumGlowOneWaySeconds)]
		[Tooltip("Seconds the glow takes to cross the Image once when the charge bar is full. Lower values move faster.")]
		private float fullChargeGlowOneWaySeconds = 0.8f;

		/// <summary>
		/// These three colors double as pulse colors: Danger flashes the low color, Miss the medium
		/// color, and every other outcome the high color.
		/// </summary>
		[Header("Charge Colors")]
		[SerializeField]
		[Tooltip("Bar color below 25% charge.")]
		private Color lowChargeColor = new Color(188f / 255f, 0f, 0f, 1f);

		[SerializeField]
		[Tooltip("Bar color from 25% through 66% charge.")]
		private Color mediumChargeColor = new Color(153f / 255f, 105f / 255f, 0f, 1f);

		[SerializeField]
		[Tooltip("Bar color above 66% charge.")]
		private Color highChargeColor = new Color(14f / 255f, 153f / 255f, 0f, 1f);

		/// <summary>
		/// Shown only while the snapshot reports the challenge unlocked. Its anchoredPosition at
		/// Awake is the rest position that every shake returns to.
		/// </summary>
		[Header("Timing Challenge")]
		[SerializeField]
		[Tooltip("Timing track root hidden until Newbies are unlocked.")]
		private RectTransform timingTrack;

		[SerializeField]
		[Tooltip("Yellow and black success zone inside the timing track.")]
		private RectTransform successZone;

		/// <summary>
		/// Its world rectangle is tested against both zones on each click.
		/// </summary>
		[SerializeField]
		[Tooltip("Green moving cursor inside the timing track.")]
		private RectTransform cursor;

		/// <summary>
		/// Shown only while the snapshot reports IsDangerZoneActive, and only then can a click
		/// register a danger hit.
		/// </summary>
		[SerializeField]
		[Tooltip("Red danger zone inside the timing track.")]
		private RectTransform dangerZone;

		/// <summary>
		/// Reused corner buffers for GetWorldCorners, so overlap tests do not allocate.
		/// </summary>
		private readonly Vector3[] firstWorldCorners = new Vector3[4];
		private readonly Vector3[] secondWorldCorners = new Vector3[4];
		private readonly StringBuilder tooltipBuilder = new StringBuilder(256);

		/// <summary>
		/// Set by Refresh or filled lazily from the game root. Once non-null it is reused on every
		/// lookup.
		/// </summary>
		private ResearchService currentResearch;
		/// <summary>
		/// The material the image had before the runtime copy replaced it. ReleaseGlowMaterial puts
		/// it back.
		/// </summary>
		private Material originalGlowMaterial;
		private Material runtimeGlowMaterial;
		private RectTransform feedbackRoot;
		private Coroutine feedbackPulseRoutine;
		private Coroutine dangerShakeRoutine;
		/// <summary>
		/// Fixed set of floating tags owned by this view and parented under feedbackRoot.
		/// </summary>
		private readonly List<DashboardFloatingMoneyText> feedbackPool = new List<DashboardFloatingMoneyText>();
		private Color chargePercentBaseColor = Color.white;
		private Vector3 chargePercentBaseScale = Vector3.one;
		private Vector3 successZoneBaseScale = Vector3.one;
		private Vector3 dangerZoneBaseScale = Vector3.one;
		private Vector2 timingTrackBasePosition;
		/// <summary>
		/// NaN marks that nothing has been pushed yet. NaN compares unequal to everything, so the
		/// checks test IsNaN explicitly to force the first write.
		/// </summary>
		private float lastCharge01 = float.NaN;
		private float lastGlowCharge01 = float.NaN;
		private float glowSweepPhase01;
		/// <summary>
		/// Seconds for one glow crossing at the current charge. It is set by RefreshGlowSpeed and
		/// read each frame by TickChargeGlow.
		/// </summary>
		private float currentGlowOneWaySeconds = 4f;
		/// <summary>
		/// The sentinel can never equal a real 0–100 percent, so the first refresh always writes
		/// the label.
		/// </summary>
		private int lastDisplayedChargePercent = int.MinValue;
		/// <summary>
		/// Grows on each spawn. The active tag with the lowest SpawnSequence is the one recycled
		/// when the pool is full.
		/// </summary>
		private int feedbackSpawnSequence;
		/// <summary>
		/// Lets TickFeedbackTags skip the pool loop while no tag is animating.
		/// </summary>
		private bool hasActiveFeedbackTags;
		/// <summary>
		/// True while a pulse owns the bar color. RefreshChargeBar records band changes but does
		/// not paint them until the pulse restores.
		/// </summary>
		private bool chargeFlashActive;
		/// <summary>
		/// An out-of-range value, so the first band computed always counts as a change and sets the
		/// fill color.
		/// </summary>
		private ChargeColorBand lastChargeColorBand = (ChargeColorBand)(-1);
		/// <summary>
		/// Each flag limits its warning to one log per instance, although the checks run every
		/// frame.
		/// </summary>
		private bool warnedMissingChargeBar;
		private bool warnedMissingLoadButton;
		private bool warnedMissingChargePercentText;
		private bool warnedMissingChargeGlowImage;
		private bool warnedInvalidChargeGlowMaterial;
		private bool warnedMissingChallengeReferences;
		private TooltipTriggerView activeResearchTooltip;
		private Canvas tooltipCanvas;
		/// <summary>
		/// Rounded copies of the inputs last used to build the tooltip body. The body is rebuilt
		/// only when one of them changes or the key was invalidated.
		/// </summary>
		private bool tooltipKeyValid;
		private int tooltipKeyPercent;
		private int tooltipKeyZone;
		private int tooltipKeyStage;
		private int tooltipKeyManualRate;
		private int tooltipKeyStaffRate;

		/// <summary>
		/// Captures base visuals before anything can pulse or shake, because every restore writes
		/// these values back. Builds the tag pool and the tooltip, and hides the challenge until a
		/// refresh shows it is unlocked.
		/// </summary>
		private void Awake()
		{
			CaptureFeedbackBaseVisuals();
			InitializeFeedbackPool();
			EnsureActiveResearchTooltip();
			SetActive(timingTrack != null ? timingTrack.gameObject : null, false);
			SetActive(dangerZone != null ? dangerZone.gameObject : null, false);
		}

		/// <summary>
		/// Order matters: full is raised to the floor first, then empty is raised to at least full.
		/// For example, full 0.05 and empty 0.08 become 0.1 and 0.1.
		/// </summary>
		private void OnValidate()
		{
			fullChargeGlowOneWaySeconds = Mathf.Max(MinimumGlowOneWaySeconds, fullChargeGlowOneWaySeconds);
			emptyChargeGlowOneWaySeconds = Mathf.Max(fullChargeGlowOneWaySeconds, emptyChargeGlowOneWaySeconds);
		}

		private void OnEnable()
		{
			AddLoadListener();
			RefreshVisuals();
		}

		/// <summary>
		/// Stopping the animations also restores base colors, scales and the track position, so
		/// disabling in the middle of a pulse leaves no flashed state behind.
		/// </summary>
		private void OnDisable()
		{
			RemoveLoadListener();
			StopLoadFeedbackAnimations();
			DeactivateFeedbackTags();
		}

		private void OnDestroy()
		{
			RemoveLoadListener();
			StopLoadFeedbackAnimations();
			ReleaseGlowMaterial();
		}

		/// <summary>
		/// The glow advances with scaled deltaTime, so it freezes at timeScale 0. Tags use unscaled
		/// time and keep animating.
		/// </summary>
		private void Update()
		{
			RefreshVisuals();
			TickChargeGlow(Time.deltaTime);
			TickFeedbackTags(Time.unscaledDeltaTime);
			RefreshActiveResearchTooltip();
		}

		/// <summary>
		/// An explicitly pushed service takes precedence over the game-root lookup. Passing null
		/// makes the next resolve fall back to the root.
		/// </summary>
		public void Refresh(ResearchService research)
		{
			currentResearch = research;
			RefreshVisuals();
		}

		/// <summary>
		/// Does nothing without a service. When the challenge is unlocked, it re-applies positions
		/// from a snapshot taken at click time, so the overlap test uses the current cursor rather
		/// than last frame's layout. Charge is read before and after the load so feedback can show
		/// the change.
		/// </summary>
		private void HandleLoadClicked()
		{
			ResearchService resolvedResearch = ResolveResearchService();

			if (resolvedResearch == null)
			{
				return;
			}

			ManualResearchUiSnapshot beforeSnapshot = resolvedResearch.GetManualResearchUiSnapshot();
			bool successInputHit = false;
			bool dangerInputHit = false;

			if (beforeSnapshot.IsChallengeUnlocked)
			{
				// The challenge is unlocked but a reference is missing, so no load happens. The
				// refresh leaves the button disabled.
				if (!HasChallengeReferences())
				{
					RefreshVisuals();
					return;
				}

				ApplyTimingPositions(beforeSnapshot);
				successInputHit = RectsOverlap(cursor, successZone);
				// A danger hit only counts while the danger zone is active. Both flags can be true
				// at once when the zones overlap under the cursor.
				dangerInputHit = beforeSnapshot.IsDangerZoneActive && RectsOverlap(cursor, dangerZone);
			}

			float previousCharge01 = beforeSnapshot.Charge01;
			ManualResearchLoadOutcome outcome =
				resolvedResearch.TryLoadManualResearch(successInputHit, dangerInputHit);
			float newCharge01 = resolvedResearch.GetManualResearchUiSnapshot().Charge01;
			PlayLoadFeedback(outcome, previousCharge01, newCharge01);
			RefreshVisuals();
		}

		/// <summary>
		/// Without a service: shows zero charge, hides the challenge and disables Load. With a
		/// locked challenge Load stays usable. With an unlocked challenge it needs all four
		/// challenge references.
		/// </summary>
		private void RefreshVisuals()
		{
			WarnForMissingBaseReferences();

			ResearchService resolvedResearch = ResolveResearchService();

			if (resolvedResearch == null)
			{
				RefreshChargePresentation(0f);
				SetActive(timingTrack != null ? timingTrack.gameObject : null, false);
				SetActive(dangerZone != null ? dangerZone.gameObject : null, false);
				SetLoadInteractable(false);
				return;
			}

			ManualResearchUiSnapshot snapshot = resolvedResearch.GetManualResearchUiSnapshot();
			RefreshChargePresentation(snapshot.Charge01);
			SetActive(timingTrack != null ? timingTrack.gameObject : null, snapshot.IsChallengeUnlocked);

			bool challengeUsable = !snapshot.IsChallengeUnlocked || HasChallengeReferences();

			if (snapshot.IsChallengeUnlocked && !challengeUsable)
			{
				WarnForMissingChallengeReferences();
			}

			SetLoadInteractable(challengeUsable);

			if (!snapshot.IsChallengeUnlocked || !challengeUsable)
			{
				SetActive(dangerZone != null ? dangerZone.gameObject : null, false);
				return;
			}

			// Reaching here means HasChallengeReferences passed, so dangerZone is not null.
			SetActive(dangerZone.gameObject, snapshot.IsDangerZoneActive);
			ApplyTimingPositions(snapshot);
		}

		/// <summary>
		/// Requires the root to exist, report a context and hand it over. While the root is not
		/// ready it returns null without caching, so the next call tries again.
		/// </summary>
		private ResearchService ResolveResearchService()
		{
			if (currentResearch != null)
			{
				return currentResearch;
			}

			if (!InternetCafeGameRoot.HasInstance ||
				!InternetCafeGameRoot.Instance.HasContext ||
				!InternetCafeGameRoot.TryGetContext(out InternetCafeGameContext context))
			{
				return null;
			}

			currentResearch = context.Research;
			return currentResearch;
		}

		private void RefreshChargePresentation(float charge01)
		{
			float clampedCharge01 = Mathf.Clamp01(charge01);

			RefreshChargeBar(clampedCharge01);
			RefreshChargePercent(clampedCharge01);
			RefreshGlowSpeed(clampedCharge01);
		}

		/// <summary>
		/// The bar value is pushed only when it differs approximately from the last one pushed.
		/// </summary>
		private void RefreshChargeBar(float charge01)
		{
			if (chargeBar == null)
			{
				return;
			}

			float clampedCharge01 = Mathf.Clamp01(charge01);

			if (float.IsNaN(lastCharge01) || !Mathf.Approximately(lastCharge01, clampedCharge01))
			{
				chargeBar.SetNormalizedValue(clampedCharge01);
				lastCharge01 = clampedCharge01;
			}

			ChargeColorBand nextChargeColorBand = ResolveChargeColorBand(clampedCharge01);
			bool chargeColorBandChanged = lastChargeColorBand != nextChargeColorBand;
			lastChargeColorBand = nextChargeColorBand;

			// The band is recorded even while a pulse is running. When the pulse ends,
			// RestoreFeedbackPulseVisuals repaints from lastCharge01.
			if (!chargeColorBandChanged || chargeFlashActive)
			{
				return;
			}

			chargeBar.SetFillColor(GetChargeColor(nextChargeColorBand));
		}

		private void RefreshChargePercent(float charge01)
		{
			if (chargePercentText == null)
			{
				return;
			}

			// For example, charge 0.347 becomes 35. The label is rewritten only when this whole
			// number changes.
			int chargePercent = Mathf.RoundToInt(Mathf.Clamp01(charge01) * 100f);

			if (lastDisplayedChargePercent == chargePercent)
			{
				return;
			}

			chargePercentText.text = RegionalFormat.FormatPercent(
				chargePercent,
				minimumFractionDigits: 0,
				maximumFractionDigits: 0);
			lastDisplayedChargePercent = chargePercent;
		}

		/// <summary>
		/// Calling GetOrCreateGlowMaterial here is what first creates the runtime copy. Without a
		/// usable material the speed is left as it was.
		/// </summary>
		private void RefreshGlowSpeed(float charge01)
		{
			Material glowMaterial = GetOrCreateGlowMaterial();

			if (glowMaterial == null)
			{
				return;
			}

			float clampedCharge01 = Mathf.Clamp01(charge01);

			if (!float.IsNaN(lastGlowCharge01) && Mathf.Approximately(lastGlowCharge01, clampedCharge01))
			{
				return;
			}

			float emptyOneWaySeconds =
				Mathf.Max(MinimumGlowOneWaySeconds, emptyChargeGlowOneWaySeconds);
			// The clamp keeps full between the floor and the empty time even if inspector values
			// skipped OnValidate.
			float fullOneWaySeconds = Mathf.Clamp(
				fullChargeGlowOneWaySeconds,
				MinimumGlowOneWaySeconds,
				emptyOneWaySeconds);
			// Linear in charge. With the defaults of 4 s and 0.8 s, charge 0.5 gives 2.4 s per
			// crossing.
			currentGlowOneWaySeconds =
				Mathf.Lerp(emptyOneWaySeconds, fullOneWaySeconds, clampedCharge01);
			lastGlowCharge01 = clampedCharge01;
		}

		private void TickChargeGlow(float deltaTime)
		{
			if (runtimeGlowMaterial == null || deltaTime <= 0f)
			{
				return;
			}

			// A full cycle is two crossings, floored at 0.2 s. At 2.4 s one way the phase gains
			// 1/4.8 per second and wraps within [0, 1).
			float fullCycleSeconds = Mathf.Max(0.2f, currentGlowOneWaySeconds * 2f);
			glowSweepPhase01 = Mathf.Repeat(glowSweepPhase01 + deltaTime / fullCycleSeconds, 1f);
			runtimeGlowMaterial.SetFloat(GlowSweepPhaseOverrideId, glowSweepPhase01);
		}

		/// <summary>
		/// Clones the image's material so property writes affect only this image. A material
		/// without the sweep property returns null on every call and warns once. The copy starts at
		/// the current phase.
		/// </summary>
		private Material GetOrCreateGlowMaterial()
		{
			if (runtimeGlowMaterial != null)
			{
				return runtimeGlowMaterial;
			}

			if (chargeGlowImage == null)
			{
				return null;
			}

			Material sourceMaterial = chargeGlowImage.material;

			if (sourceMaterial == null || !sourceMaterial.HasProperty(GlowSweepPhaseOverrideId))
			{
				if (!warnedInvalidChargeGlowMaterial)
				{
					warnedInvalidChargeGlowMaterial = true;
					Debug.LogWarning(
						"ManualResearchView charge glow Image material does not support the runtime sweep phase override.",
						this);
				}

				return null;
			}

			originalGlowMaterial = sourceMaterial;
			runtimeGlowMaterial = new Material(sourceMaterial)
			{
				name = sourceMaterial.name + " (Manual Research Runtime)"
			};
			runtimeGlowMaterial.SetFloat(GlowSweepPhaseOverrideId, glowSweepPhase01);
			chargeGlowImage.material = runtimeGlowMaterial;
			return runtimeGlowMaterial;
		}

		private void ReleaseGlowMaterial()
		{
			if (runtimeGlowMaterial == null)
			{
				return;
			}

			// The original is put back only if the image still shows the copy, so a material
			// assigned elsewhere stays in place.
			if (chargeGlowImage != null && chargeGlowImage.material == runtimeGlowMaterial)
			{
				chargeGlowImage.material = originalGlowMaterial;
			}

			// Deferred Destroy is unavailable outside play mode, so edit-mode teardown uses
			// DestroyImmediate.
			if (Application.isPlaying)
			{
				Destroy(runtimeGlowMaterial);
			}
			else
			{
				DestroyImmediate(runtimeGlowMaterial);
			}

			runtimeGlowMaterial = null;
			originalGlowMaterial = null;
		}

		private void CaptureFeedbackBaseVisuals()
		{
			if (chargePercentText != null)
			{
				chargePercentBaseColor = chargePercentText.color;
				chargePercentBaseScale = chargePercentText.rectTransform.localScale;
			}

			if (successZone != null)
			{
				successZoneBaseScale = successZone.localScale;
			}

			if (dangerZone != null)
			{
				dangerZoneBaseScale = dangerZone.localScale;
			}

			if (timingTrack != null)
			{
				timingTrackBasePosition = timingTrack.anchoredPosition;
			}
		}

		/// <summary>
		/// Runs once. If this object is not a RectTransform, no root or tags are made and
		/// SpawnFeedbackTag returns early. The root stretches over this rect and moves last so tags
		/// draw above sibling widgets.
		/// </summary>
		private void InitializeFeedbackPool()
		{
			if (feedbackRoot != null || !(transform is RectTransform rootRect))
			{
				return;
			}

			GameObject rootObject = new GameObject(
				"ManualResearchFeedbackRoot",
				typeof(RectTransform));
			feedbackRoot = rootObject.GetComponent<RectTransform>();
			feedbackRoot.SetParent(transform, false);
			feedbackRoot.anchorMin = Vector2.zero;
			feedbackRoot.anchorMax = Vector2.one;
			feedbackRoot.offsetMin = Vector2.zero;
			feedbackRoot.offsetMax = Vector2.zero;
			feedbackRoot.SetAsLastSibling();

			feedbackPool.Clear();

			for (int index = 0; index < FeedbackPoolSize; index++)
			{
				feedbackPool.Add(CreateFeedbackTag(index));
			}
		}

		/// <summary>
		/// Children draw in creation order. First a shadow offset 3 px down and right, then the
		/// border, a background inset 1 px inside it, 2 px highlight lines along the top and left
		/// edges, and finally the text shadow offset 2 px under the foreground text.
		/// </summary>
		private DashboardFloatingMoneyText CreateFeedbackTag(int index)
		{
			GameObject tagObject = new GameObject(
				"ManualResearchFeedback_" + index,
				typeof(RectTransform),
				typeof(CanvasGroup));
			RectTransform tagRect = tagObject.GetComponent<RectTransform>();
			tagRect.SetParent(feedbackRoot, false);
			tagRect.anchorMin = new Vector2(0.5f, 0.5f);
			tagRect.anchorMax = new Vector2(0.5f, 0.5f);
			tagRect.pivot = new Vector2(0.5f, 0.5f);
			tagRect.sizeDelta = FeedbackTagSize;

			RectTransform shadowRect = CreateStretchImage(
				tagRect,
				"PanelShadow",
				FeedbackPanelShadowColor,
				new Vector2(3f, -3f),
				new Vector2(3f, -3f));
			RectTransform borderRect = CreateStretchImage(
				tagRect,
				"Border",
				FeedbackSuccessBorderColor,
				Vector2.zero,
				Vector2.zero);
			RectTransform backgroundRect = CreateStretchImage(
				borderRect,
				"Background",
				FeedbackSuccessBackgroundColor,
				Vector2.one,
				-Vector2.one);
			RectTransform topHighlightRect = CreateImageRect(
				borderRect,
				"TopHighlight",
				FeedbackHighlightColor);
			topHighlightRect.anchorMin = new Vector2(0f, 1f);
			topHighlightRect.anchorMax = new Vector2(1f, 1f);
			topHighlightRect.pivot = new Vector2(0.5f, 1f);
			topHighlightRect.anchoredPosition = new Vector2(0f, -2f);
			topHighlightRect.sizeDelta = new Vector2(-4f, 2f);
			RectTransform leftHighlightRect = CreateImageRect(
				borderRect,
				"LeftHighlight",
				FeedbackHighlightColor);
			leftHighlightRect.anchorMin = new Vector2(0f, 0f);
			leftHighlightRect.anchorMax = new Vector2(0f, 1f);
			leftHighlightRect.pivot = new Vector2(0f, 0.5f);
			leftHighlightRect.anchoredPosition = new Vector2(2f, 0f);
			leftHighlightRect.sizeDelta = new Vector2(2f, -4f);

			TextMeshProUGUI shadowText = CreateFeedbackLabel(
				borderRect,
				"FeedbackShadow",
				FeedbackSuccessShadowColor,
				new Vector2(2f, -2f));
			TextMeshProUGUI foregroundText = CreateFeedbackLabel(
				borderRect,
				"FeedbackText",
				FeedbackSuccessTextColor,
				Vector2.zero);

			DashboardFloatingMoneyText floatingText =
				tagObject.AddComponent<DashboardFloatingMoneyText>();
			// Initialize and BindBackgroundImages give the tag its two texts, its canvas group and
			// the background and border images, so later ApplyColors calls can recolor all of
			// them.
			floatingText.Initialize(
				foregroundText,
				shadowText,
				tagObject.GetComponent<CanvasGroup>(),
				FeedbackPopScale,
				FeedbackPopSeconds,
				FeedbackSettleScale,
				FeedbackSettleSeconds,
				FeedbackLifetimeSeconds,
				FeedbackFadeSeconds,
				FeedbackArcHeight);
			floatingText.BindBackgroundImages(
				backgroundRect.GetComponent<Image>(),
				borderRect.GetComponent<Image>());
			floatingText.ApplyFontSize(30f);

			return floatingText;
		}

		/// <summary>
		/// The text fills its parent, inset 8 px horizontally and 2 px vertically and shifted by
		/// offset. Auto-sizing between 16 and 30 with no wrapping and an ellipsis keeps long
		/// strings on one line. Raycasts are off so tags never block the Load button.
		/// </summary>
		private TextMeshProUGUI CreateFeedbackLabel(
			Transform parent,
			string objectName,
			Color textColor,
			Vector2 offset)
		{
			GameObject textObject = new GameObject(
				objectName,
				typeof(RectTransform),
				typeof(CanvasRenderer),
				typeof(TextMeshProUGUI));
			RectTransform textRect = textObject.GetComponent<RectTransform>();
			textRect.SetParent(parent, false);
			textRect.anchorMin = Vector2.zero;
			textRect.anchorMax = Vector2.one;
			textRect.offsetMin = new Vector2(8f, 2f) + offset;
			textRect.offsetMax = new Vector2(-8f, -2f) + offset;

			TextMeshProUGUI text = textObject.GetComponent<TextMeshProUGUI>();
			text.alignment = TextAlignmentOptions.Center;
			text.fontSize = 30f;
			text.fontSizeMax = 30f;
			text.fontSizeMin = 16f;
			text.enableAutoSizing = true;
			text.fontStyle = FontStyles.Bold;
			text.color = textColor;
			text.textWrappingMode = TextWrappingModes.NoWrap;
			text.overflowMode = TextOverflowModes.Ellipsis;
			text.raycastTarget = false;
			text.maskable = true;

			// When the percent label has a font, it and its shared material are reused so tags
			// match it.
			if (chargePercentText != null && chargePercentText.font != null)
			{
				text.font = chargePercentText.font;
				text.fontSharedMaterial = chargePercentText.fontSharedMaterial;
			}

			return text;
		}

		/// <summary>
		/// Stretches the image over its parent, with the given offsets growing or shrinking each
		/// edge.
		/// </summary>
		private static RectTransform CreateStretchImage(
			Transform parent,
			string objectName,
			Color color,
			Vector2 offsetMin,
			Vector2 offsetMax)
		{
			RectTransform rect = CreateImageRect(parent, objectName, color);
			rect.anchorMin = Vector2.zero;
			rect.anchorMax = Vector2.one;
			rect.offsetMin = offsetMin;
			rect.offsetMax = offsetMax;
			return rect;
		}

		/// <summary>
		/// Raycasts are off so decorative pieces do not swallow pointer events. The tooltip hit
		/// area turns them back on.
		/// </summary>
		private static RectTransform CreateImageRect(
			Transform parent,
			string objectName,
			Color color)
		{
			GameObject imageObject = new GameObject(
				objectName,
				typeof(RectTransform),
				typeof(CanvasRenderer),
				typeof(Image));
			RectTransform rect = imageObject.GetComponent<RectTransform>();
			rect.SetParent(parent, false);

			Graphic graphic = imageObject.GetComponent<Image>();
			graphic.color = color;
			graphic.raycastTarget = false;
			return rect;
		}

		/// <summary>
		/// The tag is spawned first. Then any running pulse or shake is stopped and visuals
		/// restored before the new pulse starts, so rapid clicks restart from base values. The
		/// shake needs a Danger outcome and a track, and is skipped when ReduceMotion is set.
		/// </summary>
		private void PlayLoadFeedback(
			ManualResearchLoadOutcome outcome,
			float previousCharge01,
			float newCharge01)
		{
			SpawnFeedbackTag(outcome, previousCharge01, newCharge01);
			StopLoadFeedbackAnimations();

			int pulseCount = ResolveFeedbackPulseCount(
				outcome,
				previousCharge01,
				newCharge01);
			feedbackPulseRoutine = StartCoroutine(
				PlayFeedbackPulseRoutine(outcome, pulseCount));

			if (outcome == ManualResearchLoadOutcome.Danger && timingTrack != null)
			{
				bool reduceMotion = GameSettingsService.HasInstance &&
					GameSettingsService.Instance.ReduceMotion;

				if (!reduceMotion)
				{
					dangerShakeRoutine = StartCoroutine(PlayDangerShakeRoutine());
				}
			}
		}

		private void SpawnFeedbackTag(
			ManualResearchLoadOutcome outcome,
			float previousCharge01,
			float newCharge01)
		{
			SpawnFeedbackTag(
				outcome,
				ResolveFeedbackText(outcome, previousCharge01, newCharge01),
				FeedbackTagSize);
		}

		/// <summary>
		/// The button center goes through world space into root-local coordinates and is raised by
		/// 42 px plus offsetY. It is then jittered by ±8 px horizontally and −3 to 5 px vertically.
		/// The sequence is bumped before Activate so this tag becomes the newest.
		/// </summary>
		private void SpawnFeedbackTag(
			ManualResearchLoadOutcome outcome,
			string text,
			Vector2 tagSize,
			float offsetY = 0f)
		{
			if (feedbackRoot == null || loadButton == null || feedbackPool.Count == 0)
			{
				return;
			}

			DashboardFloatingMoneyText tagComponent = GetAvailableFeedbackTag();

			if (tagComponent == null ||
				!(loadButton.transform is RectTransform buttonRect))
			{
				return;
			}

			ApplyFeedbackTagColors(tagComponent, outcome);
			tagComponent.ApplyConfig(
				FeedbackPopScale,
				FeedbackPopSeconds,
				FeedbackSettleScale,
				FeedbackSettleSeconds,
				FeedbackLifetimeSeconds,
				FeedbackFadeSeconds,
				FeedbackArcHeight,
				tagSize);

			Vector3 worldCenter = buttonRect.TransformPoint(buttonRect.rect.center);
			Vector3 localCenter = feedbackRoot.InverseTransformPoint(worldCenter);
			Vector2 spawnPosition = new Vector2(localCenter.x, localCenter.y + 42f + offsetY);
			spawnPosition.x += UnityEngine.Random.Range(-8f, 8f);
			spawnPosition.y += UnityEngine.Random.Range(-3f, 5f);
			Vector2 drift = new Vector2(
				UnityEngine.Random.Range(-14f, FeedbackArcHeight),
				UnityEngine.Random.Range(42f, 58f));
			feedbackSpawnSequence++;
			tagComponent.Activate(
				text,
				spawnPosition,
				drift,
				UnityEngine.Random.Range(-2f, 2f),
				feedbackSpawnSequence);
			tagComponent.transform.SetAsLastSibling();
			feedbackRoot.SetAsLastSibling();
			// The flag is only ever raised here. TickFeedbackTags clears it once every tag has
			// finished.
			hasActiveFeedbackTags |= tagComponent.IsActive;
		}

		/// <summary>
		/// The first inactive tag wins. Otherwise the active tag with the lowest SpawnSequence is
		/// recycled. Null entries are skipped, so the result is null only when every entry is null.
		/// </summary>
		private DashboardFloatingMoneyText GetAvailableFeedbackTag()
		{
			DashboardFloatingMoneyText inactiveTag = null;
			DashboardFloatingMoneyText oldestActiveTag = null;

			for (int index = 0; index < feedbackPool.Count; index++)
			{
				DashboardFloatingMoneyText candidate = feedbackPool[index];

				if (candidate == null)
				{
					continue;
				}

				if (!candidate.IsActive)
				{
					inactiveTag = candidate;
					break;
				}

				if (oldestActiveTag == null ||
					candidate.SpawnSequence < oldestActiveTag.SpawnSequence)
				{
					oldestActiveTag = candidate;
				}
			}

			return inactiveTag ?? oldestActiveTag;
		}

		/// <summary>
		/// Danger and Miss have their own sets. Every other outcome, including Charged and Success,
		/// gets the success set.
		/// </summary>
		private void ApplyFeedbackTagColors(
			DashboardFloatingMoneyText item,
			ManualResearchLoadOutcome outcome)
		{
			if (outcome == ManualResearchLoadOutcome.Danger)
			{
				item.ApplyColors(
					FeedbackDangerTextColor,
					FeedbackDangerShadowColor,
					FeedbackDangerBackgroundColor,
					FeedbackDangerBorderColor);
				return;
			}

			if (outcome == ManualResearchLoadOutcome.Miss)
			{
				item.ApplyColors(
					FeedbackMissTextColor,
					FeedbackMissShadowColor,
					FeedbackMissBackgroundColor,
					FeedbackMissBorderColor);
				return;
			}

			item.ApplyColors(
				FeedbackSuccessTextColor,
				FeedbackSuccessShadowColor,
				FeedbackSuccessBackgroundColor,
				FeedbackSuccessBorderColor);
		}

		/// <summary>
		/// Hosts the tooltip on the charge bar, falling back to the percent label. On the bar, a
		/// clear, layout-ignored image stretched over it and drawn last gives hovering a raycast
		/// surface. An existing TooltipTriggerView is reused. The intro body set here is replaced
		/// while the area is hovered.
		/// </summary>
		private void EnsureActiveResearchTooltip()
		{
			if (activeResearchTooltip != null)
			{
				return;
			}

			Transform target = chargeBar != null
				? chargeBar.transform
				: chargePercentText != null
					? chargePercentText.transform
					: null;

			if (target == null)
			{
				return;
			}

			if (chargePercentText != null)
			{
				chargePercentText.raycastTarget = true;
			}

			if (chargeBar != null && target.Find(TooltipHitAreaName) == null)
			{
				RectTransform hitArea = CreateStretchImage(
					target,
					TooltipHitAreaName,
					Color.clear,
					Vector2.zero,
					Vector2.zero);
				Image image = hitArea.GetComponent<Image>();
				image.raycastTarget = true;
				hitArea.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
				hitArea.SetAsLastSibling();
			}

			activeResearchTooltip = target.GetComponent<TooltipTriggerView>();

			if (activeResearchTooltip == null)
			{
				activeResearchTooltip = target.gameObject.AddComponent<TooltipTriggerView>();
			}

			activeResearchTooltip.SetTooltipContent(
				Loc.Get("research.manual.tooltip.title"),
				Loc.Get("research.manual.tooltip.intro"));
		}

		/// <summary>
		/// Works only while the pointer is over the area. Otherwise the key is invalidated so the
		/// next hover rebuilds. Rates are keyed in tenths, so 12.34 becomes 123, and the body
		/// changes only when a shown figure could change.
		/// </summary>
		private void RefreshActiveResearchTooltip()
		{
			if (activeResearchTooltip == null)
			{
				tooltipKeyValid = false;
				return;
			}

			ResearchService research = ResolveResearchService();

			if (research == null ||
				!IsPointerOverActiveResearchTooltipArea())
			{
				tooltipKeyValid = false;
				return;
			}

			int chargePercent = Mathf.RoundToInt(
				Mathf.Clamp01(research.State.ManualResearch.Charge01) * 100f);
			int zone = (int)research.GetManualResearchZone();
			int stage = Mathf.RoundToInt(research.GetManualResearchStage());
			float manualRate = research.GetManualResearchOutputPerSecond();
			float staffRate = research.GetTotalResearchOutputPerSecond();
			int manualRateKey = Mathf.RoundToInt(manualRate * 10f);
			int staffRateKey = Mathf.RoundToInt(staffRate * 10f);

			if (tooltipKeyValid &&
				tooltipKeyPercent == chargePercent &&
				tooltipKeyZone == zone &&
				tooltipKeyStage == stage &&
				tooltipKeyManualRate == manualRateKey &&
				tooltipKeyStaffRate == staffRateKey)
			{
				return;
			}

			tooltipKeyValid = true;
			tooltipKeyPercent = chargePercent;
			tooltipKeyZone = zone;
			tooltipKeyStage = stage;
			tooltipKeyManualRate = manualRateKey;
			tooltipKeyStaffRate = staffRateKey;
			activeResearchTooltip.SetTooltipContent(
				Loc.Get("research.manual.tooltip.title"),
				BuildActiveResearchTooltipBody(research, manualRate, staffRate));
		}

		/// <summary>
		/// Reads the mouse through the Input System and returns false when there is no mouse or the
		/// host is inactive. Overlay canvases need a null camera for the containment test, while
		/// other modes use the canvas worldCamera. The canvas is looked up once and cached.
		/// </summary>
		private bool IsPointerOverActiveResearchTooltipArea()
		{
			if (!(activeResearchTooltip.transform is RectTransform activeResearchRect) ||
				!activeResearchRect.gameObject.activeInHierarchy ||
				UnityEngine.InputSystem.Mouse.current == null)
			{
				return false;
			}

			Vector2 screenPoint = UnityEngine.InputSystem.Mouse.current.position.ReadValue();

			if (tooltipCanvas == null)
			{
				tooltipCanvas = activeResearchRect.GetComponentInParent<Canvas>();
			}

			Camera canvasCamera = tooltipCanvas != null &&
				tooltipCanvas.renderMode != RenderMode.ScreenSpaceOverlay
					? tooltipCanvas.worldCamera
					: null;
			return RectTransformUtility.RectangleContainsScreenPoint(
				activeResearchRect,
				screenPoint,
				canvasCamera);
		}

		/// <summary>
		/// Builds the body line by line. Intro. A zone line: no stage when stage is at most 0,
		/// empty when the zone is None, otherwise the current zone and its multiplier. The manual
		/// rate. The staff rate, using the boosted variant when the multiplier exceeds 1.
		/// </summary>
		private string BuildActiveResearchTooltipBody(
			ResearchService research,
			float manualRate,
			float staffRate)
		{
			float stage = research.GetManualResearchStage();
			ManualResearchZone zone = research.GetManualResearchZone();
			float currentMultiplier = research.GetManualResearchStaffMultiplier();

			tooltipBuilder.Clear();
			tooltipBuilder.Append(Loc.Get("research.manual.tooltip.intro"));
			tooltipBuilder.Append('\n');

			if (stage <= 0f)
			{
				tooltipBuilder.Append(Loc.Get("research.manual.tooltip.zone.no_stage"));
			}
			else if (zone == ManualResearchZone.None)
			{
				tooltipBuilder.Append(Loc.Get("research.manual.tooltip.zone.empty"));
			}
			else
			{
				tooltipBuilder.Append(Loc.Format(
					"research.manual.tooltip.zone.current",
					ResolveZoneName(zone),
					FormatTooltipMultiplier(currentMultiplier)));
			}

			tooltipBuilder.Append('\n');
			tooltipBuilder.Append(Loc.Format(
				"research.manual.tooltip.manual_rate",
				FormatTooltipRate(manualRate)));
			tooltipBuilder.Append('\n');
			tooltipBuilder.Append(currentMultiplier > 1f
				? Loc.Format(
					"research.manual.tooltip.staff_rate_boosted",
					FormatTooltipRate(staffRate),
					FormatTooltipMultiplier(currentMultiplier))
				: Loc.Format(
					"research.manual.tooltip.staff_rate",
					FormatTooltipRate(staffRate)));

			float greenMultiplier = ResearchService.GetManualResearchStaffZoneMultiplier(
				stage,
				ManualResearchZone.Green);
			float yellowMultiplier = ResearchService.GetManualResearchStaffZoneMultiplier(
				stage,
				ManualResearchZone.Yellow);
			float redMultiplier = ResearchService.GetManualResearchStaffZoneMultiplier(
				stage,
				ManualResearchZone.Red);

			// No pays line unless green exceeds 1. All three zones are listed when red also
			// exceeds 1, green and yellow when only yellow does, and green alone otherwise.
			if (greenMultiplier > 1f)
			{
				tooltipBuilder.Append('\n');

				if (redMultiplier > 1f)
				{
					tooltipBuilder.Append(Loc.Format(
						"research.manual.tooltip.pays.3",
						ResolveZoneName(ManualResearchZone.Green),
						FormatTooltipMultiplier(greenMultiplier),
						ResolveZoneName(ManualResearchZone.Yellow),
						FormatTooltipMultiplier(yellowMultiplier),
						ResolveZoneName(ManualResearchZone.Red),
						FormatTooltipMultiplier(redMultiplier)));
				}
				else if (yellowMultiplier > 1f)
				{
					tooltipBuilder.Append(Loc.Format(
						"research.manual.tooltip.pays.2",
						ResolveZoneName(ManualResearchZone.Green),
						FormatTooltipMultiplier(greenMultiplier),
						ResolveZoneName(ManualResearchZone.Yellow),
						FormatTooltipMultiplier(yellowMultiplier)));
				}
				else
				{
					tooltipBuilder.Append(Loc.Format(
						"research.manual.tooltip.pays.1",
						ResolveZoneName(ManualResearchZone.Green),
						FormatTooltipMultiplier(greenMultiplier)));
				}
			}

			return tooltipBuilder.ToString();
		}

		/// <summary>
		/// Any zone other than Green or Yellow, None included, gets the red name.
		/// </summary>
		private static string ResolveZoneName(ManualResearchZone zone)
		{
			switch (zone)
			{
				case ManualResearchZone.Green:
					return Loc.Get("research.manual.zone.green");
				case ManualResearchZone.Yellow:
					return Loc.Get("research.manual.zone.yellow");
				default:
					return Loc.Get("research.manual.zone.red");
			}
		}

		/// <summary>
		/// The "0.##" pattern allows at most two decimals and drops trailing zeros.
		/// </summary>
		private static string FormatTooltipMultiplier(float multiplier)
		{
			return RegionalFormat.FormatNumber(multiplier, "0.##");
		}

		/// <summary>
		/// The "#,0.#" pattern groups thousands and keeps at most one decimal.
		/// </summary>
		private static string FormatTooltipRate(float pointsPerSecond)
		{
			return RegionalFormat.FormatNumber(pointsPerSecond, "#,0.#");
		}

		/// <summary>
		/// Gain clamps the delta to at least 0 and loss to at most 0, so the sign matches the kind.
		/// For example, Success from 0.40 to 0.52 passes 12, and a Miss from 0.40 to 0.31 passes
		/// −9.
		/// </summary>
		private static string ResolveFeedbackText(
			ManualResearchLoadOutcome outcome,
			float previousCharge01,
			float newCharge01)
		{
			float clampedPrevious = Mathf.Clamp01(previousCharge01);
			float clampedNew = Mathf.Clamp01(newCharge01);
			float percentDelta = (clampedNew - clampedPrevious) * 100f;

			switch (ResolveFeedbackTextKind(outcome, clampedPrevious, clampedNew))
			{
				case FeedbackTextKind.Maximum:
					return Loc.Get("research.manual.feedback.max");
				case FeedbackTextKind.Miss:
					return Loc.Get("research.manual.feedback.miss");
				case FeedbackTextKind.Danger:
					return Loc.Get("research.manual.feedback.danger");
				case FeedbackTextKind.Gain:
					return Loc.Format(
						"research.manual.feedback.gain",
						RegionalFormat.FormatPercent(
							Mathf.Max(0f, percentDelta),
							minimumFractionDigits: 0,
							maximumFractionDigits: 1));
				default:
					return Loc.Format(
						"research.manual.feedback.loss",
						RegionalFormat.FormatPercent(
							Mathf.Min(0f, percentDelta),
							minimumFractionDigits: 0,
							maximumFractionDigits: 1));
			}
		}

		/// <summary>
		/// For outcomes other than Charged and Success: unchanged charge shows Danger text on
		/// Danger and Miss text otherwise. Any change beyond the tolerance shows Loss whatever the
		/// outcome.
		/// </summary>
		private static FeedbackTextKind ResolveFeedbackTextKind(
			ManualResearchLoadOutcome outcome,
			float previousCharge01,
			float newCharge01)
		{
			float clampedPrevious = Mathf.Clamp01(previousCharge01);
			float clampedNew = Mathf.Clamp01(newCharge01);

			// Charged is treated the same as Success. Both show a gain, or the maximum text once
			// charge reaches 1 within FeedbackEpsilon.
			if (outcome == ManualResearchLoadOutcome.Charged ||
				outcome == ManualResearchLoadOutcome.Success)
			{
				return clampedNew >= 1f - FeedbackEpsilon
					? FeedbackTextKind.Maximum
					: FeedbackTextKind.Gain;
			}

			if (Mathf.Abs(clampedNew - clampedPrevious) <= FeedbackEpsilon)
			{
				return outcome == ManualResearchLoadOutcome.Danger
					? FeedbackTextKind.Danger
					: FeedbackTextKind.Miss;
			}

			return FeedbackTextKind.Loss;
		}

		/// <summary>
		/// Failures always pulse once. A success pulses twice if it reaches full or crosses into a
		/// higher band. For example, 0.20 to 0.30 crosses 0.25 and gives 2, while 0.30 to 0.50
		/// gives 1.
		/// </summary>
		private static int ResolveFeedbackPulseCount(
			ManualResearchLoadOutcome outcome,
			float previousCharge01,
			float newCharge01)
		{
			bool didSuccess = outcome == ManualResearchLoadOutcome.Charged ||
				outcome == ManualResearchLoadOutcome.Success;

			if (!didSuccess)
			{
				return 1;
			}

			float clampedPrevious = Mathf.Clamp01(previousCharge01);
			float clampedNew = Mathf.Clamp01(newCharge01);

			bool reachedMaximum = clampedNew >= 1f - FeedbackEpsilon;
			bool crossedLowThreshold =
				clampedPrevious < LowChargeThreshold && clampedNew >= LowChargeThreshold;
			bool crossedHighThreshold =
				clampedPrevious <= HighChargeThreshold && clampedNew > HighChargeThreshold;
			bool hasSpecialSuccessContext =
				reachedMaximum || crossedLowThreshold || crossedHighThreshold;

			return hasSpecialSuccessContext ? 2 : 1;
		}

		/// <summary>
		/// Holds chargeFlashActive for the whole run. Each pulse applies for 70 ms and then
		/// restores, with a 50 ms gap between pulses but none after the last. A double pulse scales
		/// to 1.18, a single one to 1.12.
		/// </summary>
		private IEnumerator PlayFeedbackPulseRoutine(
			ManualResearchLoadOutcome outcome,
			int pulseCount)
		{
			chargeFlashActive = true;
			int totalPulses = Mathf.Max(1, pulseCount);
			Color pulseColor = GetFeedbackPulseColor(outcome);
			float pulseScale = totalPulses > 1 ? 1.18f : 1.12f;
			WaitForSecondsRealtime onWait = new WaitForSecondsRealtime(FeedbackPulseOnSeconds);
			WaitForSecondsRealtime offWait = new WaitForSecondsRealtime(FeedbackPulseOffSeconds);

			for (int pulseIndex = 0; pulseIndex < totalPulses; pulseIndex++)
			{
				ApplyFeedbackPulseVisuals(outcome, pulseColor, pulseScale);
				yield return onWait;
				RestoreFeedbackPulseVisuals();

				if (pulseIndex + 1 < totalPulses)
				{
					yield return offWait;
				}
			}

			// The flag is cleared before the final restore, so the next RefreshChargeBar can paint
			// band changes again.
			chargeFlashActive = false;
			feedbackPulseRoutine = null;
			RestoreFeedbackPulseVisuals();
		}

		/// <summary>
		/// Only Success scales the success zone; Charged does not. Danger scales the danger zone.
		/// Miss scales neither, but every outcome recolors the bar and the label.
		/// </summary>
		private void ApplyFeedbackPulseVisuals(
			ManualResearchLoadOutcome outcome,
			Color pulseColor,
			float pulseScale)
		{
			chargeBar?.SetFillColor(pulseColor);

			if (chargePercentText != null)
			{
				chargePercentText.color = pulseColor;
				chargePercentText.rectTransform.localScale = chargePercentBaseScale * pulseScale;
			}

			if (outcome == ManualResearchLoadOutcome.Success &&
				successZone != null)
			{
				successZone.localScale = successZoneBaseScale * pulseScale;
				return;
			}

			if (outcome == ManualResearchLoadOutcome.Danger && dangerZone != null)
			{
				dangerZone.localScale = dangerZoneBaseScale * pulseScale;
			}
		}

		private Color GetFeedbackPulseColor(ManualResearchLoadOutcome outcome)
		{
			if (outcome == ManualResearchLoadOutcome.Danger)
			{
				return lowChargeColor;
			}

			if (outcome == ManualResearchLoadOutcome.Miss)
			{
				return mediumChargeColor;
			}

			return highChargeColor;
		}

		/// <summary>
		/// The sine of 8π times normalized time gives four full swings within 0.18 s. The 4 px
		/// amplitude fades linearly to 0, and the track ends exactly at its rest position.
		/// </summary>
		private IEnumerator PlayDangerShakeRoutine()
		{
			float elapsedSeconds = 0f;

			while (elapsedSeconds < FeedbackShakeSeconds)
			{
				elapsedSeconds += Time.unscaledDeltaTime;
				float normalizedTime = Mathf.Clamp01(elapsedSeconds / FeedbackShakeSeconds);
				float falloff = 1f - normalizedTime;
				float offsetX = Mathf.Sin(normalizedTime * Mathf.PI * 8f) *
					FeedbackShakePixels *
					falloff;
				timingTrack.anchoredPosition = timingTrackBasePosition +
					new Vector2(offsetX, 0f);
				yield return null;
			}

			timingTrack.anchoredPosition = timingTrackBasePosition;
			dangerShakeRoutine = null;
		}

		/// <summary>
		/// StopCoroutine skips each routine's own cleanup, so the flag, pulse visuals and track
		/// position are reset here instead.
		/// </summary>
		private void StopLoadFeedbackAnimations()
		{
			if (feedbackPulseRoutine != null)
			{
				StopCoroutine(feedbackPulseRoutine);
				feedbackPulseRoutine = null;
			}

			if (dangerShakeRoutine != null)
			{
				StopCoroutine(dangerShakeRoutine);
				dangerShakeRoutine = null;
			}

			chargeFlashActive = false;
			RestoreFeedbackPulseVisuals();

			if (timingTrack != null)
			{
				timingTrack.anchoredPosition = timingTrackBasePosition;
			}
		}

		/// <summary>
		/// Recomputes the band from the last pushed charge, using 0 when none has been pushed yet.
		/// It records the band so RefreshChargeBar does not repaint it again.
		/// </summary>
		private void RestoreFeedbackPulseVisuals()
		{
			if (chargeBar != null)
			{
				ChargeColorBand currentChargeColorBand = ResolveChargeColorBand(
					float.IsNaN(lastCharge01) ? 0f : lastCharge01);
				chargeBar.SetFillColor(GetChargeColor(currentChargeColorBand));
				lastChargeColorBand = currentChargeColorBand;
			}

			if (chargePercentText != null)
			{
				chargePercentText.color = chargePercentBaseColor;
				chargePercentText.rectTransform.localScale = chargePercentBaseScale;
			}

			if (successZone != null)
			{
				successZone.localScale = successZoneBaseScale;
			}

			if (dangerZone != null)
			{
				dangerZone.localScale = dangerZoneBaseScale;
			}
		}

		/// <summary>
		/// Ticks only active tags and drops the flag once none remain active after their tick.
		/// </summary>
		private void TickFeedbackTags(float deltaTime)
		{
			if (!hasActiveFeedbackTags || deltaTime <= 0f)
			{
				return;
			}

			bool anyActive = false;

			for (int index = 0; index < feedbackPool.Count; index++)
			{
				DashboardFloatingMoneyText item = feedbackPool[index];

				if (item == null || !item.IsActive)
				{
					continue;
				}

				item.Tick(deltaTime);
				anyActive |= item.IsActive;
			}

			hasActiveFeedbackTags = anyActive;
		}

		private void DeactivateFeedbackTags()
		{
			hasActiveFeedbackTags = false;

			for (int index = 0; index < feedbackPool.Count; index++)
			{
				feedbackPool[index]?.Deactivate();
			}
		}

		/// <summary>
		/// All three elements use the same track width, so the cursor and the zones share one
		/// coordinate scale for the overlap test.
		/// </summary>
		private void ApplyTimingPositions(ManualResearchUiSnapshot snapshot)
		{
			SetNormalizedHorizontalPosition(timingTrack, cursor, snapshot.CursorPosition01);
			SetNormalizedHorizontalPosition(timingTrack, successZone, snapshot.SuccessZonePosition01);
			SetNormalizedHorizontalPosition(timingTrack, dangerZone, snapshot.DangerZonePosition01);
		}

		private Color GetChargeColor(ChargeColorBand band)
		{
			switch (band)
			{
				case ChargeColorBand.Low:
					return lowChargeColor;
				case ChargeColorBand.High:
					return highChargeColor;
				default:
					return mediumChargeColor;
			}
		}

		/// <summary>
		/// For example, 0.25 and 0.66 both give Medium, and 0.661 gives High.
		/// </summary>
		private static ChargeColorBand ResolveChargeColorBand(float charge01)
		{
			float clampedCharge01 = Mathf.Clamp01(charge01);

			if (clampedCharge01 < LowChargeThreshold)
			{
				return ChargeColorBand.Low;
			}

			if (clampedCharge01 <= HighChargeThreshold)
			{
				return ChargeColorBand.Medium;
			}

			return ChargeColorBand.High;
		}

		/// <summary>
		/// Maps 0–1 onto local x so that the element's scaled width stays within the track rect.
		/// For a 200 px track and a 20 px element, both pivoted at 0.5, the range is −90 to 90 and
		/// 0.5 maps to 0. Only x is changed.
		/// </summary>
		private static void SetNormalizedHorizontalPosition(
			RectTransform track,
			RectTransform element,
			float normalizedPosition)
		{
			if (track == null || element == null)
			{
				return;
			}

			float trackWidth = track.rect.width;
			float elementWidth = element.rect.width * Mathf.Abs(element.localScale.x);
			float minimumLocalX = -track.pivot.x * trackWidth + element.pivot.x * elementWidth;
			float maximumLocalX = (1f - track.pivot.x) * trackWidth -
				(1f - element.pivot.x) * elementWidth;
			Vector3 localPosition = element.localPosition;
			localPosition.x = Mathf.Lerp(
				minimumLocalX,
				maximumLocalX,
				Mathf.Clamp01(normalizedPosition));
			element.localPosition = localPosition;
		}

		/// <summary>
		/// Compares world-space bottom-left (corner 0) and top-right (corner 2) corners on both
		/// axes. The comparisons are inclusive, so touching edges count as overlap.
		/// </summary>
		private bool RectsOverlap(RectTransform first, RectTransform second)
		{
			if (first == null || second == null)
			{
				return false;
			}

			first.GetWorldCorners(firstWorldCorners);
			second.GetWorldCorners(secondWorldCorners);

			return firstWorldCorners[0].x <= secondWorldCorners[2].x &&
				firstWorldCorners[2].x >= secondWorldCorners[0].x &&
				firstWorldCorners[0].y <= secondWorldCorners[2].y &&
				firstWorldCorners[2].y >= secondWorldCorners[0].y;
		}

		private bool HasChallengeReferences()
		{
			return timingTrack != null &&
				successZone != null &&
				cursor != null &&
				dangerZone != null;
		}

		private void AddLoadListener()
		{
			if (loadButton == null)
			{
				return;
			}

			// Removing before adding keeps repeated enables from registering the handler twice.
			loadButton.onClick.RemoveListener(HandleLoadClicked);
			loadButton.onClick.AddListener(HandleLoadClicked);
		}

		private void RemoveLoadListener()
		{
			if (loadButton != null)
			{
				loadButton.onClick.RemoveListener(HandleLoadClicked);
			}
		}

		/// <summary>
		/// Writes only on change, since RefreshVisuals calls this every frame.
		/// </summary>
		private void SetLoadInteractable(bool interactable)
		{
			if (loadButton != null && loadButton.interactable != interactable)
			{
				loadButton.interactable = interactable;
			}
		}

		private void WarnForMissingBaseReferences()
		{
			if (chargeBar == null && !warnedMissingChargeBar)
			{
				warnedMissingChargeBar = true;
				Debug.LogWarning("ManualResearchView has no charge bar assigned.", this);
			}

			if (loadButton == null && !warnedMissingLoadButton)
			{
				warnedMissingLoadButton = true;
				Debug.LogWarning("ManualResearchView has no Load button assigned.", this);
			}

			if (chargePercentText == null && !warnedMissingChargePercentText)
			{
				warnedMissingChargePercentText = true;
				Debug.LogWarning(
					"ManualResearchView has no charge percentage text assigned.",
					this);
			}

			if (chargeGlowImage == null && !warnedMissingChargeGlowImage)
			{
				warnedMissingChargeGlowImage = true;
				Debug.LogWarning(
					"ManualResearchView has no charge glow Image assigned.",
					this);
			}
		}

		private void WarnForMissingChallengeReferences()
		{
			if (warnedMissingChallengeReferences)
			{
				return;
			}

			warnedMissingChallengeReferences = true;
			Debug.LogWarning(
				"ManualResearchView timing challenge is unlocked, but its track, cursor, "
					+ "success zone, or danger zone reference is missing. Load has been disabled.",
				this);
		}

		/// <summary>
		/// Skips SetActive when the state already matches, since callers run every frame.
		/// </summary>
		private static void SetActive(GameObject target, bool active)
		{
			if (target != null && target.activeSelf != active)
			{
				target.SetActive(active);
			}
		}

		private enum ChargeColorBand
		{
			Low,
			Medium,
			High
		}

		/// <summary>
		/// Loss is also the switch default in ResolveFeedbackText.
		/// </summary>
		private enum FeedbackTextKind
		{
			Gain,
			Loss,
			Maximum,
			Miss,
			Danger
		}
	}
}
