/*
 * Drives a layered, shader-based research signal display from the research service state on each
 * Refresh call. Refresh takes one of three paths: idle, a single research (scanning, then
 * decoding, discovered and complete), or a multi-entry package that gives each of up to three
 * entries its own controller. EnsureControllerConfigured sets things up lazily. It finds or
 * creates the primary controller and the three layer Images, fixes their draw order, and wires
 * optional secondary and tertiary controllers to extra Images. Cached state (last visual state,
 * last research key, pulse key, per-slot keys) stops repeated refreshes from resetting signals or
 * replaying completion waves.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    public sealed class ResearchSignalScanView : MonoBehaviour
    {
        /// <summary>
        /// These names are searched for anywhere under this object when a layer Image is not
        /// assigned. The first three also name the Images created at runtime.
        /// </summary>
        private const string ScanFieldImageName = "CRTScanField";
        private const string DecodeTrianglesImageName = "DecodeTriangles";
        private const string SignalPointImageName = "SignalPoint";
        private const string SignalDotName = "SignalDot";

        [SerializeField]
        [Tooltip("Material-only controller for the layered research signal scan UI.")]
        private ResearchSignalScanUIController scanController;

        [SerializeField]
        [FormerlySerializedAs("scanImage")]
        [Tooltip("Bottom CRT scan field Image. Created at runtime when empty.")]
        private Image scanFieldImage;

        [SerializeField]
        [Tooltip("Middle decode triangle Image. Created at runtime when empty.")]
        private Image decodeTrianglesImage;

        [SerializeField]
        [Tooltip("Top signal point Image. Created at runtime when empty.")]
        private Image signalPointImage;

        [Header("Multi Research Layers")]
        [SerializeField]
        [Tooltip("Optional second decode triangle Image used by dual and triple research packages.")]
        private Image secondaryDecodeTrianglesImage;

        [SerializeField]
        [Tooltip("Optional second signal point Image used by dual and triple research packages.")]
        private Image secondarySignalPointImage;

        [SerializeField]
        [Tooltip("Optional third decode triangle Image used by triple research packages.")]
        private Image tertiaryDecodeTrianglesImage;

        [SerializeField]
        [Tooltip("Optional third signal point Image used by triple research packages.")]
        private Image tertiarySignalPointImage;

        [SerializeField]
        [FormerlySerializedAs("scanMaterial")]
        [Tooltip("Optional source material for the CRT scan field layer.")]
        private Material scanFieldMaterial;

        [SerializeField]
        [Tooltip("Optional source material for the signal point layer.")]
        private Material signalPointMaterial;

        [SerializeField]
        [Tooltip("Optional source material for the decode triangle layer.")]
        private Material decodeTrianglesMaterial;

        [SerializeField]
        [FormerlySerializedAs("signalDotGraphic")]
        [Tooltip("Legacy signal dot graphic. Hidden because the signal point is now shader-driven.")]
        private Graphic legacySignalDotGraphic;

        [SerializeField]
        [Tooltip("Creates missing child UI Images for the three shader layers.")]
        private bool createMissingLayerImages = true;

        /// <summary>
        /// Advanced by every ResetSignal that has a real research key, so revisiting the same
        /// research still places the signal at a new spot.
        /// </summary>
        private uint signalPositionSalt;
        /// <summary>
        /// Empty means idle and "scanning" marks the scan phase. Otherwise it holds the research id
        /// (or "signal" when the id is blank) whose signal is placed.
        /// </summary>
        private string lastResearchKey = string.Empty;
        /// <summary>
        /// Holds "&lt;key&gt;:discovered" or "&lt;key&gt;:complete" for the last wave played, so
        /// each of those two moments pulses once per research.
        /// </summary>
        private string completedPulseResearchKey = string.Empty;
        /// <summary>
        /// Normalized position inside the scan field. This default is used only until the first
        /// ResetSignal with a research key.
        /// </summary>
        private Vector2 currentSignalPosition = new Vector2(0.62f, 0.46f);
        /// <summary>
        /// Set after one search for a child named SignalDot, so the hierarchy is not walked again
        /// on later configurations.
        /// </summary>
        private bool attemptedResolveSignalDot;
        private bool controllerConfigured;
        /// <summary>
        /// Indexed by slot 0 to 2, matching GetControllerForSlot. An empty entry means that slot
        /// has no signal placed.
        /// </summary>
        private readonly string[] multiResearchKeys = new string[3];
        private readonly bool[] multiCompletionWavesPlayed = new bool[3];
        private ResearchSignalScanUIController secondaryScanController;
        private ResearchSignalScanUIController tertiaryScanController;
        /// <summary>
        /// True while the last refresh used the package path, so ExitMultiPackageIfNeeded knows
        /// there is package state to tear down.
        /// </summary>
        private bool showingMultiPackage;

        private SignalVisualState lastVisualState = SignalVisualState.Uninitialized;

        private enum SignalVisualState
        {
            Uninitialized = 0,
            Idle = 1,
            Scanning = 2,
            Decoding = 3,
            Discovered = 4,
            Complete = 5
        }

        private void Awake()
        {
            EnsureControllerConfigured();
        }

        private void OnEnable()
        {
            // OnEnable runs after Awake on first activation. Clearing the flag and state here
            // forces a full re-resolve and a fresh first refresh whenever the object is
            // re-enabled.
            controllerConfigured = false;
            lastVisualState = SignalVisualState.Uninitialized;
            ResetMultiVisualTracking();
            EnsureControllerConfigured();
        }

        /// <summary>
        /// Meant to be called repeatedly with current data. The state checks below keep repeated
        /// calls cheap and change visuals only on transitions. Without a controller nothing is
        /// drawn, and a null service shows idle.
        /// </summary>
        public void Refresh(ResearchService research, ResearchUiSnapshot snapshot)
        {
            EnsureControllerConfigured();
            if (scanController == null)
            {
                return;
            }

            if (research == null)
            {
                ApplyIdleState();
                return;
            }

            // Packages of two or more entries take the multi path. A single-entry package, or no
            // package, falls through after any earlier package visuals are torn down.
            if (research.State.ActivePackage != null && research.State.ActivePackage.EntryCount > 1)
            {
                RefreshMultiPackage(research, snapshot);
                return;
            }

            ExitMultiPackageIfNeeded();

            if (snapshot.IsDecoding || snapshot.IsDiscovered || snapshot.IsComplete)
            {
                // A blank research id still gets a stable key, so the change checks below work.
                string targetKey = string.IsNullOrWhiteSpace(snapshot.ResearchId) ? "signal" : snapshot.ResearchId;
                SignalVisualState nextState = snapshot.IsComplete
                    ? SignalVisualState.Complete
                    : snapshot.IsDiscovered ? SignalVisualState.Discovered : SignalVisualState.Decoding;
                // Placing the signal and setting strength happen only on a state or research
                // change. Progress is pushed on every call because it moves continuously.
                bool changed = lastVisualState != nextState || lastResearchKey != targetKey;
                if (lastResearchKey != targetKey)
                {
                    // A new research gets a fresh position before SetSignalFound reads
                    // currentSignalPosition.
                    ResetSignal(targetKey);
                }

                if (changed)
                {
                    scanController.SetSignalFound(currentSignalPosition);
                    // Completed research dims to 0.45 strength, while decoding and discovered show
                    // full strength.
                    scanController.SignalStrength = snapshot.IsComplete ? 0.45f : 1f;
                }
                // Outside decoding the bar is pinned full. For example, a discovered snapshot with
                // Progress01 0.3 still shows 1.
                scanController.SetDecodeProgress(snapshot.IsDecoding ? snapshot.Progress01 : 1f);

                bool shouldPulse = snapshot.IsDiscovered || snapshot.IsComplete;
                // Example: research "net" moving from decoding to discovered to complete plays the
                // wave on "net:discovered" and again on "net:complete". Further refreshes in
                // either state play nothing.
                string pulseKey = snapshot.IsComplete ? targetKey + ":complete" : targetKey + ":discovered";
                if (shouldPulse && completedPulseResearchKey != pulseKey)
                {
                    completedPulseResearchKey = pulseKey;
                    scanController.PlayCompletionWave();
                }
                lastVisualState = nextState;
                return;
            }

            if (snapshot.IsScanningSignal)
            {
                // The scan animation restarts only on entering the scan phase, not on every
                // refresh during it.
                if (lastVisualState != SignalVisualState.Scanning || lastResearchKey != "scanning")
                {
                    // ResetSignal with "scanning" clears the pulse key and resets the controller
                    // without moving the signal or advancing the salt.
                    if (lastResearchKey != "scanning")
                    {
                        ResetSignal("scanning");
                    }
                    scanController.SetScanning();
                    lastVisualState = SignalVisualState.Scanning;
                }
                return;
            }

            ApplyIdleState();
        }

        private void ApplyIdleState()
        {
            ExitMultiPackageIfNeeded();
            // Already idle with no key, so this returns early and idle refreshes do not keep
            // resetting the controller.
            if (lastVisualState == SignalVisualState.Idle && string.IsNullOrEmpty(lastResearchKey))
            {
                return;
            }

            ResetSignal(string.Empty);
            lastVisualState = SignalVisualState.Idle;
        }

        private void EnsureControllerConfigured()
        {
            // Supplemental controllers are reconfigured on every call, so secondary or tertiary
            // Images assigned after setup get a controller on the next refresh.
            if (controllerConfigured && scanController != null)
            {
                ConfigureSupplementalControllers();
                return;
            }

            ResolveReferences();
            ConfigureController();
            ConfigureSupplementalControllers();
            // Stays false when no primary controller exists, so the next call retries full
            // resolution.
            controllerConfigured = scanController != null;
        }

        private void RefreshMultiPackage(ResearchService research, ResearchUiSnapshot snapshot)
        {
            ActiveResearchPackage package = research.State.ActivePackage;
            // Only three controllers exist, so entries past the third are not shown.
            int signalCount = Mathf.Min(package.EntryCount, 3);
            showingMultiPackage = true;

            if (snapshot.IsScanningSignal)
            {
                // Only the primary controller animates scanning, and all slots are reset first so
                // no old package signal remains. Unlike the single path, this check ignores
                // lastResearchKey.
                if (lastVisualState != SignalVisualState.Scanning)
                {
                    ResetMultiControllers();
                    ResetMultiVisualTracking();
                    scanController.SetScanning();
                    lastVisualState = SignalVisualState.Scanning;
                }
                return;
            }

            if (!(snapshot.IsDecoding || snapshot.IsDiscovered || snapshot.IsComplete))
            {
                ApplyIdleState();
                return;
            }

            // This value is only recorded at the end. The per-slot loop decides visuals from each
            // entry rather than from this state.
            SignalVisualState nextState = snapshot.IsComplete
                ? SignalVisualState.Complete
                : snapshot.IsDiscovered ? SignalVisualState.Discovered : SignalVisualState.Decoding;
            for (int i = 0; i < 3; i++)
            {
                ResearchSignalScanUIController controller = GetControllerForSlot(i);
                if (controller == null)
                {
                    continue;
                }

                // Slots beyond the entry count are cleared, for example slot 2 of a two-entry
                // package, so a former third signal disappears.
                if (i >= signalCount)
                {
                    controller.ResetSignal();
                    multiResearchKeys[i] = string.Empty;
                    multiCompletionWavesPlayed[i] = false;
                    continue;
                }

                ActiveResearchPackageEntry entry = package.Entries[i];
                string researchId = entry.ResearchId ?? string.Empty;
                // A position is chosen only when the slot's research changes, so a signal stays
                // put across refreshes. A new id also re-arms that slot's completion wave.
                if (multiResearchKeys[i] != researchId)
                {
                    multiResearchKeys[i] = researchId;
                    multiCompletionWavesPlayed[i] = false;
                    controller.ResetSignal();
                    controller.SetSignalFound(ResolveMultiSignalPosition(researchId, i, signalCount));
                }

                // Decoded or completed entries show full progress, dimmed strength and one
                // completion wave per slot. While the snapshot is discovered or complete, every
                // slot's bar is pinned full regardless.
                bool decoded = research.IsResearchDecoded(researchId) || research.IsResearchCompleted(researchId);
                float progress01 = GetPackageEntryProgress01(research, entry, decoded);
                controller.SignalStrength = decoded ? 0.45f : 1f;
                controller.SetDecodeProgress(snapshot.IsDecoding ? progress01 : 1f);
                if (decoded && !multiCompletionWavesPlayed[i])
                {
                    multiCompletionWavesPlayed[i] = true;
                    controller.PlayCompletionWave();
                }
            }

            lastVisualState = nextState;
        }

        private void ExitMultiPackageIfNeeded()
        {
            if (!showingMultiPackage)
            {
                return;
            }

            showingMultiPackage = false;
            ResetMultiControllers();
            ResetMultiVisualTracking();
            // Clearing the state and key makes the next single-research refresh see a change and
            // redraw from scratch.
            lastVisualState = SignalVisualState.Uninitialized;
            lastResearchKey = string.Empty;
        }

        private void ConfigureSupplementalControllers()
        {
            secondaryScanController = ConfigureSupplementalController(
                secondaryScanController,
                secondarySignalPointImage,
                secondaryDecodeTrianglesImage);
            tertiaryScanController = ConfigureSupplementalController(
                tertiaryScanController,
                tertiarySignalPointImage,
                tertiaryDecodeTrianglesImage);
        }

        private ResearchSignalScanUIController ConfigureSupplementalController(
            ResearchSignalScanUIController controller,
            Image signalImage,
            Image decodeImage)
        {
            // With neither Image assigned, the existing controller (possibly null) is returned as
            // is, and that slot is skipped in package refreshes.
            if (signalImage == null && decodeImage == null)
            {
                return controller;
            }

            if (controller == null)
            {
                // Added to this same GameObject, alongside the primary controller.
                controller = gameObject.AddComponent<ResearchSignalScanUIController>();
            }

            ApplyImageDefaults(signalImage);
            ApplyImageDefaults(decodeImage);
            // No scan field is passed, so supplemental controllers draw only a signal point and
            // decode triangles, using the same source materials as the primary.
            controller.SetLayerImages(null, signalImage, decodeImage);
            controller.SetLayerMaterials(null, signalPointMaterial, decodeTrianglesMaterial);
            return controller;
        }

        private ResearchSignalScanUIController GetControllerForSlot(int slotIndex)
        {
            switch (slotIndex)
            {
                case 0:
                    return scanController;
                case 1:
                    return secondaryScanController;
                case 2:
                    return tertiaryScanController;
                default:
                    return null;
            }
        }

        private void ResetMultiControllers()
        {
            for (int i = 0; i < 3; i++)
            {
                ResearchSignalScanUIController controller = GetControllerForSlot(i);
                if (controller != null)
                {
                    controller.ResetSignal();
                }
            }
        }

        private void ResetMultiVisualTracking()
        {
            for (int i = 0; i < 3; i++)
            {
                multiResearchKeys[i] = string.Empty;
                multiCompletionWavesPlayed[i] = false;
            }
        }

        private static float GetPackageEntryProgress01(ResearchService research, ActiveResearchPackageEntry entry, bool decoded)
        {
            if (decoded)
            {
                return 1f;
            }

            // Example: progress 30 with 120 required gives 0.25, and progress 150 clamps to 1. A
            // required value of zero or less returns 0 instead of dividing by it.
            float required = research.GetRequiredResearchPoints(entry.ResearchId);
            if (required <= 0f)
            {
                return 0f;
            }

            return Mathf.Clamp01(entry.Progress / required);
        }

        /// <summary>
        /// Places a package signal near a fixed anchor for its slot, nudged by a hash of the
        /// research id so each research gets a stable spot.
        /// </summary>
        private static Vector2 ResolveMultiSignalPosition(string researchId, int slotIndex, int signalCount)
        {
            Vector2 baseCenter;
            // Two signals sit on a diagonal. With three, slot 0 is centred at y 0.28 and slots 1
            // and 2 sit left and right at y 0.68.
            if (signalCount == 2)
            {
                baseCenter = slotIndex == 0
                    ? new Vector2(0.32f, 0.38f)
                    : new Vector2(0.68f, 0.62f);
            }
            else
            {
                switch (slotIndex)
                {
                    case 0:
                        baseCenter = new Vector2(0.5f, 0.28f);
                        break;
                    case 1:
                        baseCenter = new Vector2(0.3f, 0.68f);
                        break;
                    default:
                        baseCenter = new Vector2(0.7f, 0.68f);
                        break;
                }
            }

            // A 32-bit FNV-1a hash of the id, where uint overflow wraps in C#'s default unchecked
            // context. Blank ids hash a fixed fallback key instead.
            uint hash = 2166136261;
            string key = string.IsNullOrWhiteSpace(researchId) ? "research_signal" : researchId;
            for (int i = 0; i < key.Length; i++)
            {
                hash ^= key[i];
                hash *= 16777619;
            }

            // Each byte maps to an offset from -0.04 (byte 0) to +0.04 (byte 255). For example,
            // anchor (0.32, 0.38) lands within x 0.28..0.36 and y 0.34..0.42.
            float jitterX = ((float)(hash & 255) / 255f - 0.5f) * 0.08f;
            float jitterY = ((float)((hash >> 8) & 255) / 255f - 0.5f) * 0.08f;
            // The clamp keeps results inside the same 0.125..0.875 band that the single-research
            // position uses.
            return new Vector2(
                Mathf.Clamp(baseCenter.x + jitterX, 0.125f, 0.875f),
                Mathf.Clamp(baseCenter.y + jitterY, 0.125f, 0.875f));
        }

        /// <summary>
        /// Records the new key and resets the primary controller. Only a real research key moves
        /// the signal, while idle and scanning keys clear the pulse key instead.
        /// </summary>
        private void ResetSignal(string researchKey)
        {
            lastResearchKey = researchKey ?? string.Empty;
            if (!string.IsNullOrEmpty(lastResearchKey) && lastResearchKey != "scanning")
            {
                signalPositionSalt++;
                currentSignalPosition = ResolveSignalPosition(lastResearchKey, signalPositionSalt);
            }
            else
            {
                completedPulseResearchKey = string.Empty;
            }

            if (scanController != null)
            {
                scanController.ResetSignal();
            }
        }

        private void ResolveReferences()
        {
            if (scanController == null)
            {
                // Prefers a controller already on this GameObject before adding a new one.
                scanController = GetComponent<ResearchSignalScanUIController>();
                if (scanController == null)
                {
                    scanController = gameObject.AddComponent<ResearchSignalScanUIController>();
                }
            }

            scanFieldImage = ResolveLayerImage(scanFieldImage, ScanFieldImageName);
            decodeTrianglesImage = ResolveLayerImage(decodeTrianglesImage, DecodeTrianglesImageName);
            signalPointImage = ResolveLayerImage(signalPointImage, SignalPointImageName);
            ResolveLegacySignalDot();
            // Runs after all three layer Images are resolved, so every Image that exists is placed
            // in order.
            EnsureLayerOrder();
        }

        /// <summary>
        /// Preference order: the assigned Image, then the first descendant with the given name
        /// found depth-first, then, if allowed, a new child stretched over this RectTransform.
        /// Returns null only when creation is disabled and nothing is found.
        /// </summary>
        private Image ResolveLayerImage(Image image, string imageName)
        {
            if (image != null)
            {
                ApplyImageDefaults(image);
                return image;
            }

            Transform child = FindChildByName(transform, imageName);
            if (child != null && child.TryGetComponent(out Image childImage))
            {
                ApplyImageDefaults(childImage);
                return childImage;
            }

            if (!createMissingLayerImages)
            {
                return null;
            }

            var imageObject = new GameObject(imageName, typeof(RectTransform), typeof(Image));
            RectTransform rect = imageObject.GetComponent<RectTransform>();
            // Passing false for worldPositionStays keeps the new child's layout relative to this
            // parent, so the zero offsets below fill it exactly.
            rect.SetParent(transform, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;

            Image createdImage = imageObject.GetComponent<Image>();
            ApplyImageDefaults(createdImage);
            return createdImage;
        }

        private void ConfigureController()
        {
            if (scanController == null)
            {
                return;
            }

            scanController.SetLayerImages(scanFieldImage, signalPointImage, decodeTrianglesImage);
            scanController.SetLayerMaterials(scanFieldMaterial, signalPointMaterial, decodeTrianglesMaterial);
        }

        /// <summary>
        /// An assigned legacy graphic is hidden on every configuration. Otherwise the hierarchy is
        /// searched for it once.
        /// </summary>
        private void ResolveLegacySignalDot()
        {
            if (legacySignalDotGraphic != null)
            {
                legacySignalDotGraphic.enabled = false;
                legacySignalDotGraphic.raycastTarget = false;
                return;
            }

            if (attemptedResolveSignalDot)
            {
                return;
            }

            attemptedResolveSignalDot = true;
            Transform target = FindChildByName(transform, SignalDotName);
            if (target != null && target.TryGetComponent(out Graphic targetGraphic))
            {
                legacySignalDotGraphic = targetGraphic;
                legacySignalDotGraphic.enabled = false;
                legacySignalDotGraphic.raycastTarget = false;
            }
        }

        /// <summary>
        /// Each SetAsLastSibling moves the object to the end of its parent's children, and uGUI
        /// draws later siblings on top. The final order is scan field, then decode triangles
        /// (primary, secondary, tertiary), then signal points (primary, secondary, tertiary). This
        /// orders only Images that share a parent.
        /// </summary>
        private void EnsureLayerOrder()
        {
            if (scanFieldImage != null)
            {
                scanFieldImage.transform.SetAsFirstSibling();
            }

            if (decodeTrianglesImage != null)
            {
                decodeTrianglesImage.transform.SetAsLastSibling();
            }

            if (secondaryDecodeTrianglesImage != null)
            {
                secondaryDecodeTrianglesImage.transform.SetAsLastSibling();
            }

            if (tertiaryDecodeTrianglesImage != null)
            {
                tertiaryDecodeTrianglesImage.transform.SetAsLastSibling();
            }

            if (signalPointImage != null)
            {
                signalPointImage.transform.SetAsLastSibling();
            }

            if (secondarySignalPointImage != null)
            {
                secondarySignalPointImage.transform.SetAsLastSibling();
            }

            if (tertiarySignalPointImage != null)
            {
                tertiarySignalPointImage.transform.SetAsLastSibling();
            }
        }

        /// <summary>
        /// Single-research position: FNV-1a over the key, then the salt is mixed in, so each reset
        /// of the same key gives a new position.
        /// </summary>
        private Vector2 ResolveSignalPosition(string researchId, uint salt)
        {
            uint hash = 2166136261;
            string key = string.IsNullOrWhiteSpace(researchId) ? "research_signal" : researchId;
            for (int i = 0; i < key.Length; i++)
            {
                hash ^= key[i];
                hash *= 16777619;
            }

            hash ^= salt + 0x9E3779B9;
            hash *= 16777619;

            // Ten bits per axis scale to 0.125..0.875. For example, 0 gives 0.125, 1023 gives
            // 0.875 and 511 gives about 0.4996.
            float x = 0.125f + ((float)(hash & 1023) / 1023f) * 0.75f;
            float y = 0.125f + ((float)((hash >> 10) & 1023) / 1023f) * 0.75f;
            return new Vector2(x, y);
        }

        /// <summary>
        /// Sets white colour and turns off raycast targeting, so the layer Images do not block
        /// pointer input to UI beneath them.
        /// </summary>
        private static void ApplyImageDefaults(Image image)
        {
            if (image == null)
            {
                return;
            }

            image.color = Color.white;
            image.raycastTarget = false;
        }

        /// <summary>
        /// Depth-first, pre-order search of all descendants (not the parent itself). Returns the
        /// first match, or null when there is none or the parent is null.
        /// </summary>
        private static Transform FindChildByName(Transform parent, string childName)
        {
            if (parent == null)
            {
                return null;
            }

            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);
                if (child.name == childName)
                {
                    return child;
                }

                Transform nested = FindChildByName(child, childName);
                if (nested != null)
                {
                    return nested;
                }
            }

            return null;
        }
    }
}
