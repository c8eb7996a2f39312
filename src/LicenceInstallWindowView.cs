/*
 * Plays a timed, cosmetic install sequence for a just-bought title, then invokes one completion
 * callback. Play resets state and activates the window; Update advances elapsed unscaled time, and
 * Render maps it to one of four phases (preparing, copying, registering, complete) that drive the
 * status text, phase sounds and a stepped progress bar. After the fill duration plus a hold,
 * Finish runs the callback. CompleteImmediately, a second Play or disabling the object ends the
 * sequence early through the same path, so the callback fires once per Play.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// A window (the title manager shell) miming the install of a just-bought licence: a status line,
    /// an optional disc image, and a Win98 progress bar that fills over a fixed duration.
    /// </summary>
    public sealed class LicenceInstallWindowView : MonoBehaviour
    {
        /// <summary>
        /// Phase boundaries as fractions of durationSeconds. With the default 1.8 s, copying starts
        /// at 0.27 s and registering at 1.44 s. Complete shows at 1.8 s, and the window finishes at
        /// 2.2 s with the default 0.4 s hold.
        /// </summary>
        private const float PreparingEnd = 0.15f;
        private const float CopyingEnd = 0.8f;

        [SerializeField]
        [Tooltip("Window title bar label. Shows \"Installing <title>\".")]
        private TMP_Text titleText;

        [SerializeField]
        [Tooltip("Status line, for example \"Copying files...\". Changes as the install advances.")]
        private TMP_Text statusText;

        [SerializeField]
        [Tooltip("Win98 progress bar (segmented recommended). Filled from 0 to full in discrete steps.")]
        private Win98ProgressBar progressBar;

        [SerializeField]
        [Tooltip("Optional disc image. Shows the bought title's disc; hidden when the title has no disc sprite.")]
        private Image discImage;

        [SerializeField]
        [Tooltip("Seconds the progress bar takes to fill, in unscaled time.")]
        [Min(0.2f)]
        private float durationSeconds = 1.8f;

        [SerializeField]
        [Tooltip("Seconds \"Installation complete.\" stays visible before the window closes.")]
        [Min(0f)]
        private float completeHoldSeconds = 0.4f;

        [SerializeField]
        [Tooltip("Number of discrete jumps the progress bar makes while filling. Match it to the segment count for a classic look.")]
        [Min(1)]
        private int progressSteps = 20;

        [Header("Audio")]
        [SerializeField]
        [Tooltip("Played when the window opens (the purchase itself). Optional.")]
        private AudioClip purchaseClip;

        [SerializeField]
        [Tooltip("Played when copying starts, for example a disc drive spin-up. Optional.")]
        private AudioClip installClip;

        [SerializeField]
        [Tooltip("Played when the install finishes on its own. Optional; not played when the install is cut short.")]
        private AudioClip completeClip;

        [SerializeField]
        [Tooltip("Volume scale applied to the clips on the shared UI SFX source.")]
        [Range(0f, 2f)]
        private float volumeScale = 1f;

        private Action completeCallback;
        private string titleDisplayName;
        private float elapsedSeconds;
        /// <summary>
        /// -1 matches no real phase, so the first Render after Play always writes the title and
        /// status texts.
        /// </summary>
        private int phase = -1;
        private bool isPlaying;

        public bool IsPlaying
        {
            get { return isPlaying; }
        }

        private void Awake()
        {
            // The even edge gaps are applied only when the assigned bar is the segmented subtype.
            Win98SegmentedProgressBar segmentedBar = progressBar as Win98SegmentedProgressBar;
            if (segmentedBar != null)
            {
                segmentedBar.ApplyEvenEdgeGaps();
            }
        }

        /// <summary>
        /// Opens (or snaps) the window for a just-bought title and mimes the install.
        /// A second call while still playing cuts the first install short before starting again.
        /// </summary>
        /// <param name="titleDisplayName">Raw display name of the title, parameterised into the title line.</param>
        /// <param name="disc">Optional disc image; pass null to hide the image area.</param>
        /// <param name="onComplete">Invoked exactly once, when the install phase ends.</param>
        public void Play(string titleDisplayName, Sprite disc, Action onComplete)
        {
            // The running install is finished first, so its callback fires before completeCallback
            // is overwritten by the new one.
            if (isPlaying)
            {
                CompleteImmediately();
            }

            this.titleDisplayName = titleDisplayName ?? string.Empty;
            completeCallback = onComplete;
            elapsedSeconds = 0f;
            phase = -1;
            isPlaying = true;

            if (discImage != null)
            {
                discImage.sprite = disc;
                // A null disc both clears the sprite and hides the Image, so no previous title's
                // disc stays visible.
                discImage.enabled = disc != null;
            }

            if (!gameObject.activeSelf)
            {
                gameObject.SetActive(true);
            }

            PlayClip(purchaseClip);
            // Rendering at once shows the title and the preparing status on the same frame,
            // without waiting for the first Update.
            Render();
        }

        /// <summary>
        /// Cuts the install short and fires onComplete exactly once.
        /// No-op when not playing.
        /// </summary>
        public void CompleteImmediately()
        {
            if (isPlaying)
            {
                Finish(false);
            }
        }

        private void Update()
        {
            if (!isPlaying)
            {
                return;
            }

            // Unscaled time keeps the install moving while the game's time scale is 0.
            elapsedSeconds += Time.unscaledDeltaTime;
            // During the hold, Render keeps the bar full and the complete text shown. Finish runs
            // once elapsed passes duration plus hold.
            if (elapsedSeconds >= durationSeconds + completeHoldSeconds)
            {
                Finish(true);
                return;
            }

            Render();
        }

        private void OnDisable()
        {
            // Disabling the window while the install runs finishes it instead of abandoning it.
            CompleteImmediately();
        }

        private void Render()
        {
            float normalized = Mathf.Clamp01(elapsedSeconds / durationSeconds);
            // Texts and sounds change only when the phase changes. The copying clip plays on
            // entering phase 1, and the completion clip plays on entering phase 3.
            int newPhase = normalized >= 1f
                ? 3
                : normalized >= CopyingEnd ? 2 : normalized >= PreparingEnd ? 1 : 0;
            if (newPhase != phase)
            {
                phase = newPhase;
                if (phase == 1)
                {
                    PlayClip(installClip);
                }
                else if (phase == 3)
                {
                    PlayClip(completeClip);
                }

                SetText(titleText, Loc.Format("licences.install.title", titleDisplayName));
                SetText(statusText, Loc.Get(GetStatusKey(phase)));
            }

            if (progressBar != null)
            {
                // Slight wobble while filling, then snaps to full at the end.
                float wave = Mathf.Clamp01(normalized + 0.05f * Mathf.Sin(normalized * Mathf.PI * 3f));
                progressBar.SetNormalizedValue(normalized >= 1f
                    ? 1f
                    : Mathf.Floor(wave * progressSteps) / progressSteps);
            }
        }

        private void Finish(bool playedToEnd)
        {
            // isPlaying is cleared first, so a CompleteImmediately or OnDisable reached from the
            // callback does nothing, and a Play from the callback starts cleanly.
            isPlaying = false;

            // Covers a run that ended without Render ever reaching phase 3, for example when a
            // single long frame skipped past it. A cut-short install plays no completion clip.
            if (playedToEnd && phase != 3)
            {
                PlayClip(completeClip);
            }

            // The field is cleared before the callback is invoked, so the callback cannot run
            // twice even if Finish is reached again.
            Action callback = completeCallback;
            completeCallback = null;
            if (callback != null)
            {
                callback();
            }
        }

        private static string GetStatusKey(int installPhase)
        {
            switch (installPhase)
            {
                case 0:
                    return "licences.install.status.preparing";
                case 1:
                    return "licences.install.status.copying";
                case 2:
                    return "licences.install.status.registering";
                // Phase 3 and any other value map to the complete status.
                default:
                    return "licences.install.status.complete";
            }
        }

        private void PlayClip(AudioClip clip)
        {
            UiSfxService service = UiSfxService.Instance;
            if (clip != null && service != null)
            {
                // Clips go through the shared UI SFX source at volumeScale. A missing clip or a
                // missing service skips the sound silently.
                service.PlayButtonClick(clip, volumeScale);
            }
        }

        private static void SetText(TMP_Text text, string value)
        {
            if (text != null)
            {
                text.text = value;
            }
        }
    }
}
