/*
 * Unity component that turns cafe log messages into a list of rich-text UI lines. Semantic
 * messages are pulled from the bound game context's log queue, and raw customer lines arrive
 * through AddCustomerMessage. Both become ViewDescriptor values that pass a repeat filter and wait
 * in a bounded queue. The queue is drained one line at a time: when a line types in, the next one
 * waits for its completion event or for a later Update. Shown lines keep their descriptors, so
 * they can be rendered again when the language, licences or lag-surcharge report change.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// Update polls the queue, the typewriter state and the lag-report version every frame. The
    /// OnEnable/Start/Bind calls only need a context to exist before messages can be drained.
    /// </summary>
    public sealed class CafeLogView : MonoBehaviour
    {
        [SerializeField, Min(1), Tooltip("Maximum number of visible messages retained.")]
        private int maxMessages = 50;
        [SerializeField, Min(0f), Tooltip("Seconds during which identical messages are suppressed.")]
        private float suppressRepeatedMessageWindowSeconds = 1f;
        [SerializeField, Tooltip("Content root that receives CafeLog text items.")]
        private RectTransform contentRoot;
        [SerializeField, Tooltip("Text item prefab spawned for each CafeLog message.")]
        private CafeLogTextItemView messageItemPrefab;
        [SerializeField, Tooltip("Whether customer messages should type in.")]
        private bool customerCafeLogTypewriterEnabled = true;
        [SerializeField, Tooltip("Whether SYS/WARN/TECH messages should type in.")]
        private bool systemCafeLogTypewriterEnabled = true;
        [SerializeField, Min(1f), Tooltip("Characters revealed per second.")]
        private float cafeLogTypewriterCharactersPerSecond = 36f;

        [Header("System Message Audio")]
        [SerializeField, Tooltip("AudioSource for SYS/WARN/TECH messages.")]
        private AudioSource systemMessageAudioSource;
        [SerializeField, Tooltip("SFX clips for SYS/WARN/TECH messages.")]
        private List<AudioClip> systemMessageSfxClips = new List<AudioClip>();
        [SerializeField, Range(0f, 1f), Tooltip("SYS/WARN/TECH message SFX volume.")]
        private float systemMessageSfxVolume = 1f;

        [Header("Customer Message Audio")]
        [SerializeField, Tooltip("AudioSource for customer messages.")]
        private AudioSource customerMessageAudioSource;
        [SerializeField, Tooltip("SFX clips for customer messages.")]
        private List<AudioClip> customerMessageSfxClips = new List<AudioClip>();
        [SerializeField, Range(0f, 1f), Tooltip("Customer message SFX volume.")]
        private float customerMessageSfxVolume = 1f;

        [Header("Legacy Serialized Cadence (unused by V2)")]
        [SerializeField, Min(1f)] private float customerCommentMinIntervalSeconds = 24f;
        [SerializeField, Min(1f)] private float customerCommentMaxIntervalSeconds = 42f;
        [SerializeField, Min(1f)] private float customerCommentGlobalCooldownSeconds = 12f;
        [SerializeField, Min(1f)] private float singleActiveCustomerCommentIntervalMultiplier = 1.8f;
        [SerializeField, Min(1f)] private float twoActiveCustomersCommentIntervalMultiplier = 1.25f;

        /// <summary>
        /// Palette indexed by NameColor's hash, so the same speaker name always gets the same
        /// colour.
        /// </summary>
        private static readonly string[] NameColors = { "000080", "800000", "008000", "008080", "800080", "804000" };
        /// <summary>
        /// Lines currently shown, oldest first; TrimOldMessages removes from index 0.
        /// </summary>
        private readonly List<DisplayedMessage> displayed = new List<DisplayedMessage>();
        private readonly Queue<PendingMessage> pending = new Queue<PendingMessage>();
        /// <summary>
        /// Time of the last accepted message per suppression key, in unscaled seconds.
        /// </summary>
        private readonly Dictionary<string, float> lastMessageTimes = new Dictionary<string, float>(StringComparer.Ordinal);
        /// <summary>
        /// Keys in first-insertion order, used to evict the oldest dictionary entries once more
        /// than 128 are tracked.
        /// </summary>
        private readonly Queue<string> suppressionOrder = new Queue<string>();
        private InternetCafeGameContext context;
        private IDisposable languageChangedSubscription;
        private IDisposable licencesChangedSubscription;
        /// <summary>
        /// Item whose typewriter reveal currently blocks the queue; null when nothing blocks.
        /// </summary>
        private CafeLogTextItemView activeTypewriterItem;
        /// <summary>
        /// Re-entrancy guard: AddMessage and the typewriter completion handler both call
        /// TryDisplayNextQueuedMessage, which may already be running further up the stack.
        /// </summary>
        private bool dispatching;
        /// <summary>
        /// Ids for raw lines count down from -1, so each raw line gets its own id for clip
        /// selection.
        /// </summary>
        private long nextCompatibilityId = -1;
        private bool warnedMissingSystemAudio;
        private bool warnedMissingCustomerAudio;
        /// <summary>
        /// Starts at 0, so a context reporting version 0 (or no context) never triggers a tooltip
        /// refresh.
        /// </summary>
        private int lastLagSurchargeReportVersion;

        private void OnEnable()
        {
            StartupAudioGate.BootIsolationChanged += HandleBootIsolationChanged;
            // Applies the current gate state at once, so sources are stopped even when isolation
            // began before this component subscribed.
            HandleBootIsolationChanged(StartupAudioGate.AllowsOnlyBootAndAmbience);
            // Start repeats these calls; Bind returns early for an already-bound context, so the
            // repeat only drains new messages.
            BindToCurrentContext();
            BindLanguageChangedEvent();
            RefreshDisplayedMessages();
            DrainDirectorMessages();
            TryDisplayNextQueuedMessage();
        }

        private void Start()
        {
            BindToCurrentContext();
            BindLanguageChangedEvent();
            DrainDirectorMessages();
            TryDisplayNextQueuedMessage();
        }

        private void OnDisable()
        {
            // Pending messages are kept while disabled and resume when OnEnable drains again.
            StartupAudioGate.BootIsolationChanged -= HandleBootIsolationChanged;
            ClearLanguageChangedEvent();
            DetachActiveTypewriterItem();
        }

        private void OnValidate()
        {
            maxMessages = Mathf.Max(1, maxMessages);
            suppressRepeatedMessageWindowSeconds = Mathf.Max(0f, suppressRepeatedMessageWindowSeconds);
            cafeLogTypewriterCharactersPerSecond = Mathf.Max(1f, cafeLogTypewriterCharactersPerSecond);
            customerCommentMinIntervalSeconds = Mathf.Max(1f, customerCommentMinIntervalSeconds);
            // The max interval is clamped after the min, so max never ends up below min.
            customerCommentMaxIntervalSeconds = Mathf.Max(customerCommentMinIntervalSeconds, customerCommentMaxIntervalSeconds);
            customerCommentGlobalCooldownSeconds = Mathf.Max(1f, customerCommentGlobalCooldownSeconds);
            singleActiveCustomerCommentIntervalMultiplier = Mathf.Max(1f, singleActiveCustomerCommentIntervalMultiplier);
            twoActiveCustomersCommentIntervalMultiplier = Mathf.Max(1f, twoActiveCustomersCommentIntervalMultiplier);
        }

        /// <summary>
        /// Rebinding to the same context only drains; a different context drops queued messages,
        /// moves the event subscriptions and then drains the new log. Lines already shown are kept.
        /// </summary>
        public void Bind(InternetCafeGameContext runtimeContext)
        {
            if (ReferenceEquals(context, runtimeContext)) { DrainDirectorMessages(); return; }
            ClearPendingMessages();
            ClearLanguageChangedEvent();
            context = runtimeContext;
            BindLanguageChangedEvent();
            DrainDirectorMessages();
        }

        /// <summary>
        /// Raw lines without a slot use -1, which TryRender treats as having no PC title or
        /// tooltip.
        /// </summary>
        public void AddCustomerMessage(string customerName, string message)
            => AddRaw(customerName, message, -1);

        public void AddCustomerMessage(string customerName, string message, string pcName, int slotIndex)
            => AddRaw(customerName, message, slotIndex);

        /// <summary>
        /// While true, new customer lines are created inactive and existing ones are switched off.
        /// </summary>
        private bool customerLinesHidden;
        /// <summary>
        /// Only items deactivated by this mode are brought back on unhide; lines hidden for other
        /// reasons stay hidden.
        /// </summary>
        private readonly HashSet<CafeLogTextItemView> customerItemsHiddenByMode = new HashSet<CafeLogTextItemView>();

        public void SetCustomerLinesHidden(bool hidden)
        {
            if (customerLinesHidden == hidden) return;
            customerLinesHidden = hidden;
            for (int i = 0; i < displayed.Count; i++)
            {
                DisplayedMessage message = displayed[i];
                if (message.Item == null || message.Descriptor.Channel != CafeLogChannel.Customer) continue;
                if (hidden)
                {
                    // Items already inactive (for example hidden because their render failed) are
                    // not recorded, so unhiding will not reveal them.
                    if (message.Item.gameObject.activeSelf)
                    {
                        message.Item.gameObject.SetActive(false);
                        customerItemsHiddenByMode.Add(message.Item);
                    }
                    continue;
                }
                // Re-rendered without typewriter before showing, so the text matches the current
                // language. Items whose render now fails stay hidden.
                if (customerItemsHiddenByMode.Contains(message.Item) && TryRender(message.Descriptor, out RenderedMessage rendered))
                {
                    message.Item.SetBodyText(rendered.RichText, false, cafeLogTypewriterCharactersPerSecond);
                    message.Item.SetTooltipContent(rendered.TooltipTitle, rendered.TooltipBody);
                    message.Item.gameObject.SetActive(true);
                }
            }
            // Cleared only after unhiding; while hidden the set accumulates items from both this
            // loop and new dispatches.
            if (!hidden) customerItemsHiddenByMode.Clear();
        }

        /// <summary>
        /// Adds a line outside the queue and the displayed list, so it is never trimmed,
        /// re-rendered or hidden by mode. The caller owns the returned item and removes it with
        /// RemoveExternalLine. The text is used as given, without escaping. Returns null when the
        /// root or prefab is not assigned.
        /// </summary>
        public CafeLogTextItemView AddExternalLine(
            string richText,
            string tooltipTitle,
            string tooltipBody,
            bool animate,
            CafeLogTextItemView reuse = null)
        {
            if (contentRoot == null || messageItemPrefab == null) return null;
            // A reuse item is accepted only while it is still a child of contentRoot; otherwise a
            // fresh item is created.
            var item = reuse != null && reuse.transform.parent == contentRoot
                ? reuse
                : Instantiate(messageItemPrefab, contentRoot);
            // Moves the line to the end, so a reused item appears as the newest entry.
            item.transform.SetAsLastSibling();
            item.SetBodyText(richText, animate && customerCafeLogTypewriterEnabled, cafeLogTypewriterCharactersPerSecond);
            item.SetTooltipContent(tooltipTitle, tooltipBody);
            return item;
        }

        public void RemoveExternalLine(CafeLogTextItemView item)
        {
            if (item != null) Destroy(item.gameObject);
        }

        /// <summary>
        /// Uses the same hash colour and escaping as customer lines, so external text can match the
        /// speaker's colour.
        /// </summary>
        public static string FormatSpeaker(string name) => "<color=#" + NameColor(name) + ">" + Escape(name) + "</color>";

        private void Update()
        {
            DrainDirectorMessages();
            TryDisplayNextQueuedMessage();
            // Polled rather than event-driven: it compares the log's report version each frame.
            RefreshLagSurchargeTooltipsIfChanged();
        }

        private void BindToCurrentContext()
        {
            // Binds only when the root exists and already has a context; otherwise a later Bind
            // call or Start must attach it.
            if (InternetCafeGameRoot.HasInstance && InternetCafeGameRoot.Instance.HasContext
                && InternetCafeGameRoot.TryGetContext(out InternetCafeGameContext nextContext))
                Bind(nextContext);
        }

        private void BindLanguageChangedEvent()
        {
            // Each subscription is created only once per context; ClearLanguageChangedEvent must
            // run before the context changes so the handlers do not stay on the old event bus.
            if (languageChangedSubscription == null && context != null)
                languageChangedSubscription = context.Events.Subscribe<LanguageChanged>(_ => RefreshDisplayedMessages());
            if (licencesChangedSubscription == null && context != null)
                licencesChangedSubscription = context.Events.Subscribe<LicencesChanged>(_ => RefreshLicenceTooltips());
        }

        private void ClearLanguageChangedEvent()
        {
            languageChangedSubscription?.Dispose();
            languageChangedSubscription = null;
            licencesChangedSubscription?.Dispose();
            licencesChangedSubscription = null;
        }

        private void DrainDirectorMessages()
        {
            if (context == null || context.CafeLog == null) return;
            // At most 8 messages per call, so a large backlog is spread over several frames.
            for (int i = 0; i < 8 && context.CafeLog.TryDequeueMessage(out CafeLogMessageDescriptor value); i++)
                AddMessage(ViewDescriptor.FromSemantic(value));
        }

        private void AddRaw(string customerName, string message, int slotIndex)
        {
            // Blank or whitespace-only customer text is dropped before it gets an id.
            if (string.IsNullOrWhiteSpace(message)) return;
            AddMessage(ViewDescriptor.FromRaw(nextCompatibilityId--, customerName, message, slotIndex));
        }

        private void AddMessage(ViewDescriptor descriptor)
        {
            // The repeat check runs before the capacity check, so a message later dropped for a
            // full queue still starts its suppression window.
            if (descriptor == null || contentRoot == null || messageItemPrefab == null || ShouldSuppressMessage(descriptor.SuppressionKey)) return;
            // With 64 pending, low-priority messages (below 80, which includes every raw line at
            // 20) are discarded. Higher ones evict the oldest pending entry.
            if (pending.Count >= 64)
            {
                if (descriptor.Priority < 80) return;
                pending.Dequeue();
            }
            pending.Enqueue(new PendingMessage(descriptor));
            TryDisplayNextQueuedMessage();
        }

        private void TryDisplayNextQueuedMessage()
        {
            // The finally block below resets the flag even if rendering or instantiation throws,
            // so the queue cannot stay locked.
            if (dispatching) return; dispatching = true;
            try
            {
                while (pending.Count > 0)
                {
                    if (activeTypewriterItem != null)
                    {
                        // A line still typing blocks the queue; the loop exits and resumes on the
                        // completion event or the next Update.
                        if (activeTypewriterItem.IsBodyTypewriterRunning) return;
                        DetachActiveTypewriterItem();
                    }
                    PendingMessage next = pending.Dequeue();
                    // Messages that fail to render (policy-blocked, unresolved text) are consumed
                    // and skipped without creating an item.
                    if (!TryRender(next.Descriptor, out RenderedMessage rendered)) continue;
                    CafeLogTextItemView item = Instantiate(messageItemPrefab, contentRoot);
                    // History lines are shown instantly and silently: no typewriter, no sound.
                    bool historyProjection = next.Descriptor.Semantic?.IsHistory == true;
                    bool hiddenByMode = customerLinesHidden && next.Descriptor.Channel == CafeLogChannel.Customer;
                    if (hiddenByMode)
                    {
                        item.gameObject.SetActive(false);
                        customerItemsHiddenByMode.Add(item);
                    }
                    // Typing needs a live, visible line and the channel's typewriter setting;
                    // customer and system channels are switched separately.
                    bool typing = !historyProjection && !hiddenByMode && (next.Descriptor.Channel == CafeLogChannel.Customer ? customerCafeLogTypewriterEnabled : systemCafeLogTypewriterEnabled);
                    // Attached before SetBodyText, so the handler is already registered if the
                    // reveal completes immediately.
                    if (typing) AttachActiveTypewriterItem(item);
                    item.SetBodyText(rendered.RichText, typing, cafeLogTypewriterCharactersPerSecond);
                    item.SetTooltipContent(rendered.TooltipTitle, rendered.TooltipBody);
                    // Trimming right after adding keeps the count at maxMessages; the oldest
                    // line's item is destroyed.
                    displayed.Add(new DisplayedMessage(next.Descriptor, item)); TrimOldMessages();
                    if (!historyProjection && !hiddenByMode) PlaySfx(next.Descriptor);
                    // Returns while the new line is typing; a reveal that finished immediately
                    // falls through and the loop continues.
                    if (typing && item.IsBodyTypewriterRunning) return;
                    if (activeTypewriterItem == item) DetachActiveTypewriterItem();
                }
            }
            finally { dispatching = false; }
        }

        /// <summary>
        /// Builds the final rich text and tooltip for a descriptor using the current language.
        /// Returns false when the system message policy blocks it or the text cannot be produced;
        /// callers then skip or hide the line.
        /// </summary>
        private bool TryRender(ViewDescriptor descriptor, out RenderedMessage rendered)
        {
            rendered = default;
            if (descriptor == null || !CafeLogSystemMessagePolicy.AllowsMessage(
                    descriptor.Channel,
                    descriptor.Semantic?.DefinitionId))
                return false;
            string language = CurrentLanguage(), body;
            // Research notes are rendered from the research state keyed by the first argument, not
            // from the message catalog.
            if (IsResearchNoteLine(descriptor))
            {
                IReadOnlyList<CafeLogArgumentValue> args = descriptor.Semantic.Arguments;
                if (args == null || args.Count == 0 || !ResearchReceiptText.TryRender(
                        context?.Research, args[0].StringValue, out body))
                    return false;
            }
            else if (descriptor.Semantic != null)
            {
                CafeLogRealizationResult result = CafeLogRealizer.Realize(
                    descriptor.Semantic, CafeLogMessageCatalog.All, language);
                if (!result.Success) return false;
                // Only customer lines get the speaker-profile style pass; system channels use the
                // realized text as is.
                body = descriptor.Channel == CafeLogChannel.Customer
                    ? CafeLogStyleRealizer.Apply(result.Text, CafeLogSpeakerProfiles.GetById(descriptor.Semantic.ProfileId), language)
                    : result.Text;
            }
            else body = descriptor.RawBody;

            if (descriptor.Channel == CafeLogChannel.Customer)
            {
                // A blank speaker name falls back to the localized unknown-customer label, which
                // is also what gets hashed for colour.
                string name = string.IsNullOrWhiteSpace(descriptor.SpeakerName)
                    ? CafeLogUiText.UnknownCustomer(language) : descriptor.SpeakerName;
                string title = descriptor.SlotIndex >= 0
                    ? CafeLogUiText.FormatPcTitle(language, descriptor.SlotIndex) : null;
                // The tooltip needs both a slot and a quality above 0; raw lines always have
                // quality 0, so they never get one.
                string tooltip = descriptor.SlotIndex >= 0 && descriptor.PcQuality > 0
                    ? CafeLogUiText.FormatCustomerTooltip(language, name, CafeLogUiText.PcQuality(language, descriptor.PcQuality))
                    : null;
                rendered = new RenderedMessage(FormatCustomerLine(name, body), title, tooltip);
                return true;
            }
            // Any channel other than Warning or Technical, including System, gets the SYS prefix
            // and colour.
            string prefix = descriptor.Channel == CafeLogChannel.Warning ? "WARN" : descriptor.Channel == CafeLogChannel.Technical ? "TECH" : "SYS";
            string colour = descriptor.Channel == CafeLogChannel.Warning ? "#FF5050" : descriptor.Channel == CafeLogChannel.Technical ? "#33D6D6" : "#4D9FFF";
            string tooltipTitle = null;
            string tooltipBody = null;
            if (IsLagSurchargeLine(descriptor))
            {
                tooltipTitle = CafeLogUiText.LagSurchargeTooltipTitle();
                tooltipBody = GetLagSurchargeTooltipBody(descriptor.Semantic);
            }
            else if (TryGetLicenceTitleKey(descriptor, out string licenceTitleKey))
            {
                tooltipTitle = CafeLogUiText.LicenceTitleName(language, licenceTitleKey);
                tooltipBody = GetLicenceTooltipBody(licenceTitleKey);
            }
            rendered = new RenderedMessage(
                "<color=" + colour + ">" + prefix + "</color> --> " + Escape(body), tooltipTitle, tooltipBody);
            return true;
        }

        private static bool IsLagSurchargeLine(ViewDescriptor descriptor)
            => descriptor != null && descriptor.Semantic != null
               && descriptor.Semantic.DefinitionId == "clv2.tech.lag.surcharge.started";

        private static bool IsResearchNoteLine(ViewDescriptor descriptor)
            => descriptor != null && descriptor.Semantic != null
               && descriptor.Semantic.DefinitionId == "clv2.sys.research.note";

        /// <summary>
        /// Licence-purchase lines carry the licence title key in their first argument; an empty key
        /// counts as not a licence line.
        /// </summary>
        private static bool TryGetLicenceTitleKey(ViewDescriptor descriptor, out string titleKey)
        {
            titleKey = null;
            if (descriptor == null || descriptor.Semantic == null
                || descriptor.Semantic.DefinitionId != "clv2.sys.licence.purchased"
                || descriptor.Semantic.Arguments.Count == 0) return false;
            titleKey = descriptor.Semantic.Arguments[0].StringValue;
            return !string.IsNullOrEmpty(titleKey);
        }

        private string GetLicenceTooltipBody(string titleKey)
        {
            LicenceService service = context != null ? context.Licences : null;
            // Without a licence service the tooltip body is null, while the title is still filled
            // by the caller.
            return service == null ? null : CafeLogUiText.LicenceSupportTooltipBody(
                service.GetSupportedPcCount(titleKey), service.TotalPcCount);
        }

        /// <summary>
        /// Runs on LicencesChanged; only tooltips are updated, and the body text stays as it is.
        /// </summary>
        private void RefreshLicenceTooltips()
        {
            string language = CurrentLanguage();
            for (int i = 0; i < displayed.Count; i++)
            {
                DisplayedMessage message = displayed[i];
                if (message.Item != null && TryGetLicenceTitleKey(message.Descriptor, out string titleKey))
                    message.Item.SetTooltipContent(
                        CafeLogUiText.LicenceTitleName(language, titleKey),
                        GetLicenceTooltipBody(titleKey));
            }
        }

        private string GetLagSurchargeTooltipBody(CafeLogMessageDescriptor semantic)
        {
            CafeLogLagSurchargeReport report = default;
            // History lines never query a live report; live lines look it up by the message's
            // runtime seconds.
            bool hasLiveReport = !semantic.IsHistory && context != null && context.CafeLog != null
                && context.CafeLog.TryGetLagSurchargeReport(semantic.RuntimeSeconds, out report);
            return CafeLogUiText.LagSurchargeTooltipBody(hasLiveReport, report);
        }

        private void RefreshLagSurchargeTooltipsIfChanged()
        {
            int reportVersion = context != null && context.CafeLog != null ? context.CafeLog.LagSurchargeReportVersion : 0;
            if (reportVersion == lastLagSurchargeReportVersion) return;
            lastLagSurchargeReportVersion = reportVersion;
            for (int i = 0; i < displayed.Count; i++)
            {
                DisplayedMessage message = displayed[i];
                if (message.Item != null && IsLagSurchargeLine(message.Descriptor))
                    message.Item.SetTooltipContent(CafeLogUiText.LagSurchargeTooltipTitle(),
                        GetLagSurchargeTooltipBody(message.Descriptor.Semantic));
            }
        }

        /// <summary>
        /// Runs on LanguageChanged. Lines are re-rendered without typewriter. Lines that no longer
        /// render are hidden, and if one was typing it is detached so the queue does not wait on
        /// it. Re-rendering does not reactivate items hidden by mode.
        /// </summary>
        private void RefreshDisplayedMessages()
        {
            for (int i = 0; i < displayed.Count; i++)
            {
                DisplayedMessage message = displayed[i];
                if (message.Item != null && TryRender(message.Descriptor, out RenderedMessage rendered))
                { message.Item.SetBodyText(rendered.RichText, false, cafeLogTypewriterCharactersPerSecond); message.Item.SetTooltipContent(rendered.TooltipTitle, rendered.TooltipBody); }
                else if (message.Item != null) { if (activeTypewriterItem == message.Item) DetachActiveTypewriterItem(); message.Item.gameObject.SetActive(false); }
            }
        }
        private void AttachActiveTypewriterItem(CafeLogTextItemView item)
        {
            // Detaches any previous item first, so at most one completion handler is registered at
            // a time.
            DetachActiveTypewriterItem(); activeTypewriterItem = item; if (item != null) item.BodyTypewriterCompleted += HandleTypewriterCompleted;
        }
        private void DetachActiveTypewriterItem()
        {
            if (activeTypewriterItem != null) activeTypewriterItem.BodyTypewriterCompleted -= HandleTypewriterCompleted; activeTypewriterItem = null;
        }
        private void HandleTypewriterCompleted(CafeLogTextItemView item)
        {
            // Completions from items that are no longer active are ignored.
            if (item == activeTypewriterItem) { DetachActiveTypewriterItem(); TryDisplayNextQueuedMessage(); }
        }
        /// <summary>
        /// Also resets the dispatch guard, in case the context changes while a dispatch is on the
        /// stack.
        /// </summary>
        private void ClearPendingMessages() { pending.Clear(); DetachActiveTypewriterItem(); dispatching = false; }
        private void PlaySfx(ViewDescriptor message)
        {
            // While boot isolation is active, message sounds are skipped entirely and are not
            // queued for later.
            if (StartupAudioGate.AllowsOnlyBootAndAmbience) return;
            if (message.Channel == CafeLogChannel.Customer)
            {
                AudioClip clip = PickClip(customerMessageSfxClips, message.MessageId);
                if (clip != null && ResolveCustomerAudio()) customerMessageAudioSource.PlayOneShot(clip, customerMessageSfxVolume);
                return;
            }
            AudioClip systemClip = PickClip(systemMessageSfxClips, message.MessageId);
            if (systemClip != null && ResolveSystemAudio()) systemMessageAudioSource.PlayOneShot(systemClip, systemMessageSfxVolume);
        }
        /// <summary>
        /// Picks among non-null clips only, by message id modulo their count. Example: clips [a,
        /// null, b, c] and id -7 give count 3, |-7 % 3| = 1, and the second non-null clip is b. The
        /// absolute value handles the negative raw-line ids.
        /// </summary>
        private static AudioClip PickClip(IReadOnlyList<AudioClip> clips, long messageId)
        {
            int length = 0; for (int i = 0; clips != null && i < clips.Count; i++) if (clips[i] != null) length++; if (length == 0) return null;
            int remainder = (int)Math.Abs(messageId % length);
            for (int i = 0; i < clips.Count; i++) if (clips[i] != null && remainder-- == 0) return clips[i];
            return null;
        }
        private void HandleBootIsolationChanged(bool active)
        {
            // Only entering isolation stops sound; leaving it does nothing here.
            if (!active) return;
            systemMessageAudioSource?.Stop();
            // Both fields may point to the same source, and in that case it is stopped only once.
            if (customerMessageAudioSource != null && customerMessageAudioSource != systemMessageAudioSource) customerMessageAudioSource.Stop();
        }
        private bool ResolveSystemAudio()
        {
            // Falls back to an AudioSource on this GameObject and stores it; the missing-source
            // warning is logged only once.
            if (systemMessageAudioSource == null) systemMessageAudioSource = GetComponent<AudioSource>();
            if (systemMessageAudioSource == null && !warnedMissingSystemAudio) { warnedMissingSystemAudio = true; Debug.LogWarning("CafeLogView needs an AudioSource for system messages.", this); }
            return systemMessageAudioSource != null;
        }
        private bool ResolveCustomerAudio()
        {
            // Same fallback as the system source, so both channels can end up sharing one
            // AudioSource.
            if (customerMessageAudioSource == null) customerMessageAudioSource = GetComponent<AudioSource>();
            if (customerMessageAudioSource == null && !warnedMissingCustomerAudio) { warnedMissingCustomerAudio = true; Debug.LogWarning("CafeLogView needs an AudioSource for customer messages.", this); }
            return customerMessageAudioSource != null;
        }
        /// <summary>
        /// Returns true when the same key was accepted less than the window ago. Example with a 1s
        /// window: accepted at 10.0, repeat at 10.5 is suppressed, repeat at 11.2 passes.
        /// Suppressed calls do not refresh the timestamp, so the window counts from the last
        /// accepted message.
        /// </summary>
        private bool ShouldSuppressMessage(string key)
        {
            // A window of 0 disables suppression and stops keys from being recorded.
            if (suppressRepeatedMessageWindowSeconds <= 0f) return false;
            float now = Time.unscaledTime;
            if (lastMessageTimes.TryGetValue(key, out float last) && now - last < suppressRepeatedMessageWindowSeconds) return true;
            // Keys are enqueued only on first sight, so eviction removes the earliest-inserted key
            // even if it was used recently.
            if (!lastMessageTimes.ContainsKey(key))
            {
                suppressionOrder.Enqueue(key);
                while (suppressionOrder.Count > 128) lastMessageTimes.Remove(suppressionOrder.Dequeue());
            }
            lastMessageTimes[key] = now;
            return false;
        }
        private void TrimOldMessages()
        {
            while (displayed.Count > maxMessages) { DisplayedMessage old = displayed[0]; displayed.RemoveAt(0); if (old.Item != null) Destroy(old.Item.gameObject); }
        }
        /// <summary>
        /// Falls back to "en" when there is no root instance or no localization service.
        /// </summary>
        private static string CurrentLanguage() => InternetCafeGameRoot.HasInstance && InternetCafeGameRoot.Instance.Localization != null ? InternetCafeGameRoot.Instance.Localization.CurrentLanguage : "en";
        private static string FormatCustomerLine(string name, string body) => "<color=#" + NameColor(name) + ">" + Escape(name) + "</color>: " + Escape(body);
        /// <summary>
        /// FNV-1a 32-bit hash of the name's UTF-16 chars, reduced modulo the palette size. A null
        /// or empty name keeps the offset basis 2166136261, which mod 6 gives index 1.
        /// </summary>
        private static string NameColor(string name)
        {
            uint value = 2166136261u; string source = name ?? string.Empty;
            for (int i = 0; i < source.Length; i++) { value ^= source[i]; value *= 16777619u; }
            return NameColors[value % (uint)NameColors.Length];
        }
        /// <summary>
        /// Ampersands are replaced first, so the entities added for angle brackets are not escaped
        /// again. Example: "a&lt;b&amp;c" becomes "a&amp;lt;b&amp;amp;c".
        /// </summary>
        private static string Escape(string value) => string.IsNullOrEmpty(value) ? string.Empty : value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

        /// <summary>
        /// A common shape for semantic and raw messages; it carries what rendering, sound
        /// selection, queue priority and repeat suppression need.
        /// </summary>
        private sealed class ViewDescriptor
        {
            public CafeLogMessageDescriptor Semantic;
            public string SpeakerName;
            public string RawBody;
            public CafeLogChannel Channel;
            public int SlotIndex;
            public int PcQuality;
            public long MessageId;
            public int Priority;
            public string SuppressionKey;
            /// <summary>
            /// The suppression key combines definition, variant, speaker and thread. Licence and
            /// research lines also append their message id, so distinct purchases or notes are not
            /// treated as repeats.
            /// </summary>
            public static ViewDescriptor FromSemantic(CafeLogMessageDescriptor value) => new ViewDescriptor
            {
                Semantic = value, SpeakerName = value != null ? value.SpeakerName : string.Empty,
                Channel = value != null ? value.Channel : CafeLogChannel.Warning, SlotIndex = value != null ? value.SlotIndex : -1,
                PcQuality = value != null ? value.PcQuality : 0, MessageId = value != null ? value.MessageId : 0L, Priority = value != null ? value.Priority : 0,
                SuppressionKey = value != null ? "semantic|" + value.DefinitionId + "|" + value.VariantId + "|" + value.SpeakerId + "|" + value.ThreadId + (value.DefinitionId == "clv2.sys.licence.purchased" || value.DefinitionId == "clv2.sys.research.note" ? "|" + value.MessageId : string.Empty) : string.Empty
            };
            /// <summary>
            /// Raw lines are always on the Customer channel with priority 20; their key includes
            /// name, text and slot, so the same text from another slot is not suppressed.
            /// </summary>
            public static ViewDescriptor FromRaw(long id, string name, string body, int slot) => new ViewDescriptor
            { SpeakerName = name ?? string.Empty, RawBody = body ?? string.Empty, Channel = CafeLogChannel.Customer, SlotIndex = slot, PcQuality = 0, MessageId = id, Priority = 20, SuppressionKey = "raw|" + name + "|" + body + "|" + slot };
        }
        private readonly struct PendingMessage
        {
            public readonly ViewDescriptor Descriptor;
            public PendingMessage(ViewDescriptor descriptor) { Descriptor = descriptor; }
        }
        /// <summary>
        /// Keeps the descriptor alongside the item, so the line can be rendered again later.
        /// </summary>
        private readonly struct DisplayedMessage
        {
            public readonly ViewDescriptor Descriptor;
            public readonly CafeLogTextItemView Item;
            public DisplayedMessage(ViewDescriptor descriptor, CafeLogTextItemView item) { Descriptor = descriptor; Item = item; }
        }
        private readonly struct RenderedMessage
        {
            public readonly string RichText; public readonly string TooltipTitle; public readonly string TooltipBody;
            /// <summary>
            /// A null rich text becomes empty, so SetBodyText always receives a string; tooltip
            /// fields may stay null.
            /// </summary>
            public RenderedMessage(string richText, string title, string body) { RichText = richText ?? string.Empty; TooltipTitle = title; TooltipBody = body; }
        }
    }
}
