/*
 * Plays three looping 2D tracks, music, PC ambient and cafe ambient, and fades each from zero to
 * its set volume in a coroutine whose handle is kept per track. StartupAudioGate drives the music:
 * when boot isolation begins, music stops; when it ends, a self-start coroutine polls once a
 * second and starts the music if nothing else has. Update polls the CD Player settings about once
 * a second, swapping the music clip and its repeat flag, and moves on to the next track when a
 * non-repeating track ends by itself. On platforms that need an audio interaction, Update waits
 * for a key or mouse press, then retries loops that are not yet playing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace InternetCafeIdle
{
    // Holds the global music loop, PC ambient and cafe ambient sources, which fade in
    // once the BIOS boot finishes.
    public sealed class GameStartupLoopAudioPlayer : MonoBehaviour
    {
        private const float MusicFadeInSeconds = 5f;
        private const float MusicSelfStartCheckSeconds = 1f;
        private const float PcAmbientFadeInSeconds = 5f;
        private const float StartupLoopFadeInSeconds = 5f;
        private const float CdPlayerSyncIntervalSeconds = 1f;

        [Header("Loop Clips")]
        [SerializeField]
        [Tooltip("Music loop played after the BIOS boot finishes. Leave empty to skip music.")]
        private AudioClip musicLoopClip;

        [SerializeField]
        [Tooltip("PC ambient loop played after the BIOS boot finishes. Leave empty to skip PC ambient.")]
        private AudioClip pcAmbientLoopClip;

        [SerializeField]
        [Tooltip("Cafe ambient loop played after the BIOS boot finishes. Leave empty to skip cafe ambient.")]
        private AudioClip cafeAmbientLoopClip;

        [Header("Optional Sources")]
        [SerializeField]
        [Tooltip("AudioSource used for the music loop. Leave empty to use or create a 2D looping source on this GameObject.")]
        private AudioSource musicLoopSource;

        [SerializeField]
        [Tooltip("AudioSource used for the PC ambient loop. Leave empty to use or create a 2D looping source on this GameObject.")]
        private AudioSource pcAmbientLoopSource;

        [SerializeField]
        [Tooltip("AudioSource used for the cafe ambient loop. Leave empty to use or create a 2D looping source on this GameObject.")]
        private AudioSource cafeAmbientLoopSource;

        [Header("Volumes")]
        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("Volume applied to the music loop.")]
        private float musicLoopVolume = 1f;

        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("Volume applied to the PC ambient loop.")]
        private float pcAmbientLoopVolume = 1f;

        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("Volume applied to the cafe ambient loop.")]
        private float cafeAmbientLoopVolume = 1f;

        /// <summary>
        /// Each handle lets a new fade stop the old one on the same source, and each routine clears
        /// its own handle when done. A non-null musicFadeRoutine tells the self start that a music
        /// start is already scheduled.
        /// </summary>
        private Coroutine musicFadeRoutine;
        private Coroutine pcAmbientFadeRoutine;
        private Coroutine cafeAmbientFadeRoutine;
        private Coroutine musicSelfStartRoutine;
        /// <summary>
        /// Set by ArmWebAudioRetryIfNeeded; cleared by the first gesture in Update or by
        /// StopStartupLoops.
        /// </summary>
        private bool awaitingWebAudioInteraction;

        // CD Player state: the selected track overrides the default music loop.
        private AudioClip musicOverrideClip;
        /// <summary>
        /// Mirrors the music source's loop flag; forced true whenever the CD Player is locked.
        /// </summary>
        private bool musicRepeat = true;
        /// <summary>
        /// Set by StopCdMusic; while set, PrepareMusicForFade refuses to start music and the self
        /// start finishes. Only PlayCdMusic clears it.
        /// </summary>
        private bool musicStoppedByPlayer;
        /// <summary>
        /// Edge detector for a track ending: TickCdPlayer sets it while the source plays and treats
        /// the change to stopped as a finish. Every deliberate stop resets it first, so that stop
        /// does not count as a finish.
        /// </summary>
        private bool musicWasPlaying;
        /// <summary>
        /// Unscaled time of the next settings poll; it starts at zero, so the first Update
        /// refreshes right away.
        /// </summary>
        private float nextCdPlayerSyncTime;

        public static GameStartupLoopAudioPlayer Instance { get; private set; }
        public static bool HasInstance => Instance != null;

        // Raised once a track finishes on its own (not repeating, not stopped by the player).
        public event Action MusicTrackFinished;

        // Selected CD track index (0 = default music).
        public int CdTrackIndex { get; private set; }
        public bool CdRepeat => musicRepeat;
        public bool IsMusicStoppedByPlayer => musicStoppedByPlayer;

        public bool IsMusicPlaying => musicLoopSource != null && musicLoopSource.isPlaying;
        /// <summary>
        /// Reads zero whenever the music source is not playing.
        /// </summary>
        public float MusicElapsedSeconds => IsMusicPlaying ? musicLoopSource.time : 0f;

        /// <summary>
        /// The CD track when one is selected, otherwise the default music loop.
        /// </summary>
        private AudioClip ActiveMusicClip => musicOverrideClip != null ? musicOverrideClip : musicLoopClip;

        /// <summary>
        /// A second instance logs a warning and leaves Instance alone, and it also skips source
        /// setup here.
        /// </summary>
        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Debug.LogWarning("Duplicate GameStartupLoopAudioPlayer detected. Keep only one active in the scene.", this);
                return;
            }

            Instance = this;
            ResolveAudioSources();
        }

        /// <summary>
        /// Applies the gate's current state right away, so enabling during a boot stops the music,
        /// and enabling after one arms the self start.
        /// </summary>
        private void OnEnable()
        {
            if (Instance == null)
            {
                Instance = this;
            }

            StartupAudioGate.BootIsolationChanged += HandleBootIsolationChanged;
            HandleBootIsolationChanged(StartupAudioGate.AllowsOnlyBootAndAmbience);
        }

        /// <summary>
        /// Clearing the handle lets ArmMusicSelfStart start a fresh routine later; a stale non-null
        /// handle would block it.
        /// </summary>
        private void OnDisable()
        {
            StartupAudioGate.BootIsolationChanged -= HandleBootIsolationChanged;

            musicSelfStartRoutine = null;
        }

        private void OnDestroy()
        {
            StartupAudioGate.BootIsolationChanged -= HandleBootIsolationChanged;

            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// The CD Player tick runs every frame. The retry runs only while armed, on a platform that
        /// needs interaction, and in a frame with a key or mouse press; it then disarms.
        /// </summary>
        private void Update()
        {
            TickCdPlayer();

            if (!awaitingWebAudioInteraction || !RuntimePlatformCapabilities.Current.RequiresAudioInteraction || !HasAudioUnlockGesture())
            {
                return;
            }

            awaitingWebAudioInteraction = false;
            RetryMissingStartupLoops();
        }

        /// <summary>
        /// Keeps inspector volumes in 0..1 and reapplies the looping 2D setup to any assigned
        /// source.
        /// </summary>
        private void OnValidate()
        {
            musicLoopVolume = Mathf.Clamp01(musicLoopVolume);
            pcAmbientLoopVolume = Mathf.Clamp01(pcAmbientLoopVolume);
            cafeAmbientLoopVolume = Mathf.Clamp01(cafeAmbientLoopVolume);

            ConfigureAudioSource(musicLoopSource);
            ConfigureAudioSource(pcAmbientLoopSource);
            ConfigureAudioSource(cafeAmbientLoopSource);
        }

        /// <summary>
        /// Music is skipped while the boot gate is active. Each loop fades only if it was freshly
        /// started here; a loop already playing its clip keeps its current volume.
        /// </summary>
        public void PlayStartupLoops()
        {
            ResolveAudioSources();

            bool musicStarting = !StartupAudioGate.AllowsOnlyBootAndAmbience && PrepareMusicForFade();
            bool musicFading = PrepareLoopForFade(pcAmbientLoopSource, pcAmbientLoopClip);
            bool cafeFading = PrepareLoopForFade(cafeAmbientLoopSource, cafeAmbientLoopClip);
            const float fadeDuration = 5f;

            if (musicStarting)
            {
                StartMusicFade(fadeDuration);
            }

            if (musicFading)
            {
                StartPcAmbientFade(fadeDuration);
            }

            if (cafeFading)
            {
                StartCafeAmbientFade(fadeDuration);
            }

            ArmWebAudioRetryIfNeeded();
        }

        /// <summary>
        /// Fades the music in over 5 seconds; it does nothing during boot isolation, after the
        /// player stopped the music, or while the clip is already playing.
        /// </summary>
        public void PlayMusicLoop()
        {
            if (StartupAudioGate.AllowsOnlyBootAndAmbience)
            {
                return;
            }

            ResolveAudioSources();

            if (!PrepareMusicForFade())
            {
                return;
            }

            StartMusicFade(5f);
            ArmWebAudioRetryIfNeeded();
        }

        /// <summary>
        /// Stops the music at once and keeps the delayed routine in musicFadeRoutine, so
        /// StopFadeRoutine cancels both the wait and the fade, and the self start sees a scheduled
        /// start. The routine rechecks the gate after the delay.
        /// </summary>
        public void PlayMusicLoopAfterDelay(float delaySeconds, float fadeDurationSeconds)
        {
            if (StartupAudioGate.AllowsOnlyBootAndAmbience)
            {
                return;
            }

            ResolveAudioSources();

            if (musicLoopSource == null || ActiveMusicClip == null || musicStoppedByPlayer)
            {
                return;
            }

            StopFadeRoutine(ref musicFadeRoutine);
            musicWasPlaying = false;
            StopLoop(musicLoopSource);
            musicFadeRoutine = StartCoroutine(PlayMusicLoopAfterDelayRoutine(delaySeconds, fadeDurationSeconds));
        }

        /// <summary>
        /// Same as the startup path, but for the PC ambient loop only.
        /// </summary>
        public void PlayPcAmbientLoop()
        {
            ResolveAudioSources();

            if (!PrepareLoopForFade(pcAmbientLoopSource, pcAmbientLoopClip))
            {
                return;
            }

            StartPcAmbientFade(5f);
            ArmWebAudioRetryIfNeeded();
        }

        /// <summary>
        /// Cancels every routine, the self start included, and stops all three sources;
        /// musicWasPlaying is reset so the stop does not count as a track finish.
        /// </summary>
        public void StopStartupLoops()
        {
            awaitingWebAudioInteraction = false;
            musicWasPlaying = false;
            StopFadeRoutine(ref musicSelfStartRoutine);
            StopFadeRoutine(ref musicFadeRoutine);
            StopFadeRoutine(ref pcAmbientFadeRoutine);
            StopFadeRoutine(ref cafeAmbientFadeRoutine);
            StopLoop(musicLoopSource);
            StopLoop(pcAmbientLoopSource);
            StopLoop(cafeAmbientLoopSource);
        }

        /// <summary>
        /// Does the same as PlayStartupLoops without re-resolving sources or re-arming. Loops
        /// already playing their clip are skipped by PrepareLoopForFade, so only missing ones
        /// restart.
        /// </summary>
        private void RetryMissingStartupLoops()
        {
            bool musicStarting = !StartupAudioGate.AllowsOnlyBootAndAmbience && PrepareMusicForFade();
            bool musicFading = PrepareLoopForFade(pcAmbientLoopSource, pcAmbientLoopClip);
            bool cafeFading = PrepareLoopForFade(cafeAmbientLoopSource, cafeAmbientLoopClip);

            if (musicStarting)
            {
                StartMusicFade(5f);
            }

            if (musicFading)
            {
                StartPcAmbientFade(5f);
            }

            if (cafeFading)
            {
                StartCafeAmbientFade(5f);
            }
        }

        private bool HasConfiguredStartupLoop()
        {
            return musicLoopClip != null || pcAmbientLoopClip != null || cafeAmbientLoopClip != null;
        }

        /// <summary>
        /// Armed only when the platform needs an interaction and at least one clip is configured.
        /// </summary>
        private void ArmWebAudioRetryIfNeeded()
        {
            awaitingWebAudioInteraction = RuntimePlatformCapabilities.Current.RequiresAudioInteraction && HasConfiguredStartupLoop();
        }

        /// <summary>
        /// Reading the legacy Input class throws InvalidOperationException when the project uses
        /// only the Input System package; that case counts as no gesture.
        /// </summary>
        private static bool HasAudioUnlockGesture()
        {
            try
            {
                return Input.anyKeyDown || Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2);
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>
        /// Music, PC ambient and cafe ambient take the GameObject's first, second and third
        /// AudioSource when their fields are empty. Every call reapplies the looping 2D setup.
        /// </summary>
        private void ResolveAudioSources()
        {
            AudioSource[] existingSources = GetComponents<AudioSource>();
            musicLoopSource = ResolveAudioSource(musicLoopSource, existingSources, 0);
            pcAmbientLoopSource = ResolveAudioSource(pcAmbientLoopSource, existingSources, 1);
            cafeAmbientLoopSource = ResolveAudioSource(cafeAmbientLoopSource, existingSources, 2);

            ConfigureAudioSource(musicLoopSource);
            ConfigureAudioSource(pcAmbientLoopSource);
            ConfigureAudioSource(cafeAmbientLoopSource);
        }

        /// <summary>
        /// An assigned field is kept; otherwise it takes the indexed existing component or adds a
        /// new one. For example, with a single AudioSource on the object, music takes it and the
        /// other two get new sources.
        /// </summary>
        private AudioSource ResolveAudioSource(AudioSource source, AudioSource[] existingSources, int existingSourceIndex)
        {
            if (source != null)
            {
                return source;
            }

            if (existingSources != null && existingSourceIndex >= 0 && existingSourceIndex < existingSources.Length && existingSources[existingSourceIndex] != null)
            {
                return existingSources[existingSourceIndex];
            }

            return gameObject.AddComponent<AudioSource>();
        }

        /// <summary>
        /// Returns true only when it (re)started the clip at volume 0, so callers fade only fresh
        /// starts. A different clip on the source is replaced and restarts from the beginning.
        /// </summary>
        private static bool PrepareLoopForFade(AudioSource source, AudioClip clip)
        {
            if (source == null || clip == null)
            {
                return false;
            }

            ConfigureAudioSource(source);

            if (source.isPlaying && source.clip == clip)
            {
                return false;
            }

            source.clip = clip;
            source.volume = 0f;
            source.Play();
            return true;
        }

        /// <summary>
        /// Replaces any running music fade, including a delayed start.
        /// </summary>
        private void StartMusicFade(float durationSeconds)
        {
            StopFadeRoutine(ref musicFadeRoutine);
            musicFadeRoutine = StartCoroutine(FadeLoopRoutine(musicLoopSource, ActiveMusicClip, musicLoopVolume, durationSeconds, LoopFadeTarget.Music));
        }

        /// <summary>
        /// The loop flag is set after PrepareLoopForFade because ConfigureAudioSource forces loop
        /// on; without this, a non-repeating CD track would loop.
        /// </summary>
        private bool PrepareMusicForFade()
        {
            if (musicStoppedByPlayer)
            {
                return false;
            }

            bool started = PrepareLoopForFade(musicLoopSource, ActiveMusicClip);
            if (musicLoopSource != null)
            {
                musicLoopSource.loop = musicRepeat;
            }

            return started;
        }

        // ----- CD Player ---------------------------------------------

        // Reads the chosen track from GameSettings and applies it to the global music loop.
        public void RefreshCdPlayerSelection()
        {
            // Any refresh, polled or called from outside, pushes the next poll one second ahead.
            nextCdPlayerSyncTime = Time.unscaledTime + 1f;

            // The CD Player is a research-unlocked feature: until researched, every soundtrack falls
            // back to the default music loop.
            InternetCafeGameContext unlockContext;
            CdPlayerTrackList trackList = InternetCafeGameRoot.TryGetContext(out unlockContext)
                && unlockContext.Research != null
                && unlockContext.Research.IsGameFeatureUnlocked("CdPlayer")
                    ? CdPlayerTrackList.Load()
                    : null;

            // Without the CD Player, settings are not read: the track setting stays 0 and repeat
            // stays on.
            int trackSetting = 0;
            bool repeatSetting = true;
            if (trackList != null && GameSettingsService.HasInstance)
            {
                SoundSettingsData sound = GameSettingsService.Instance.Current.sound;
                trackSetting = sound.cdPlayerTrack;
                repeatSetting = sound.cdPlayerRepeat;
            }

            int trackIndex = CdPlayerTrackList.ResolveTrackIndex(trackList != null, trackSetting, trackList != null ? trackList.TrackCount : 0);
            AudioClip trackClip = trackIndex > 0 && trackList != null ? trackList.GetTrack(trackIndex) : null;
            // Repeat is forced on when the CD Player is locked, so the default loop keeps looping.
            ApplyCdPlayerSelection(trackClip, trackIndex, trackList == null || repeatSetting);

            // Without the CD Player, music stopped by the player resumes with the default loop.
            if (trackList == null && musicStoppedByPlayer)
            {
                PlayCdMusic();
            }
        }

        /// <summary>
        /// Clears the player stop even during boot isolation, so the music can start again after
        /// boot. It cancels the self start and starts at full volume with no fade, unless the
        /// active clip is already playing.
        /// </summary>
        public void PlayCdMusic()
        {
            musicStoppedByPlayer = false;

            if (StartupAudioGate.AllowsOnlyBootAndAmbience)
            {
                return;
            }

            ResolveAudioSources();
            StopFadeRoutine(ref musicSelfStartRoutine);
            if (musicLoopSource == null || ActiveMusicClip == null)
            {
                return;
            }

            if (musicLoopSource.isPlaying && musicLoopSource.clip == ActiveMusicClip)
            {
                return;
            }

            StopFadeRoutine(ref musicFadeRoutine);
            if (PrepareMusicForFade())
            {
                SetLoopVolume(musicLoopSource, ActiveMusicClip, musicLoopVolume);
            }
        }

        /// <summary>
        /// Unlike the other stops, the flag blocks every later automatic start until PlayCdMusic.
        /// </summary>
        public void StopCdMusic()
        {
            musicStoppedByPlayer = true;
            musicWasPlaying = false;
            StopFadeRoutine(ref musicSelfStartRoutine);
            StopFadeRoutine(ref musicFadeRoutine);
            StopLoop(musicLoopSource);
        }

        /// <summary>
        /// The loop flag is always updated, so toggling repeat affects the current track. A clip
        /// swap happens only when the source is playing a clip other than the new active one; a
        /// stopped source picks up the new clip on its next start. The swap has no fade.
        /// </summary>
        private void ApplyCdPlayerSelection(AudioClip trackClip, int trackIndex, bool repeat)
        {
            bool trackChanged = trackIndex != CdTrackIndex || trackClip != musicOverrideClip;

            CdTrackIndex = trackIndex;
            musicOverrideClip = trackClip;
            musicRepeat = repeat;

            if (musicLoopSource != null)
            {
                musicLoopSource.loop = repeat;
            }

            if (!trackChanged || musicLoopSource == null || !musicLoopSource.isPlaying || musicLoopSource.clip == ActiveMusicClip)
            {
                return;
            }

            StopFadeRoutine(ref musicFadeRoutine);
            StopLoop(musicLoopSource);
            musicWasPlaying = false;

            if (PrepareMusicForFade())
            {
                SetLoopVolume(musicLoopSource, ActiveMusicClip, musicLoopVolume);
            }
        }

        /// <summary>
        /// Playing marks musicWasPlaying; the first tick that finds the source stopped after that
        /// is treated as the end of the track.
        /// </summary>
        private void TickCdPlayer()
        {
            if (Time.unscaledTime >= nextCdPlayerSyncTime)
            {
                RefreshCdPlayerSelection();
            }

            if (musicLoopSource == null)
            {
                return;
            }

            if (musicLoopSource.isPlaying)
            {
                musicWasPlaying = true;
                return;
            }

            if (!musicWasPlaying)
            {
                return;
            }

            musicWasPlaying = false;

            // The track ended on its own: repeat loops restart themselves; otherwise raise the
            // event and move on to the next track.
            if (musicRepeat || musicStoppedByPlayer || (UnityEngine.AudioListener.pause || StartupAudioGate.AllowsOnlyBootAndAmbience) || musicLoopSource.clip != ActiveMusicClip)
            {
                return;
            }

            // Only a non-repeating active clip that stopped by itself outside boot and pause
            // reaches here.
            MusicTrackFinished?.Invoke();
            AdvanceCdTrackAfterFinish();
        }

        /// <summary>
        /// Writes the next index to settings and then refreshes. Apply leaves the source untouched
        /// because it has stopped, so PlayCdMusic starts the new track.
        /// </summary>
        private void AdvanceCdTrackAfterFinish()
        {
            CdPlayerTrackList trackList = CdPlayerTrackList.Load();
            if (trackList == null || !GameSettingsService.HasInstance)
            {
                return;
            }

            int nextIndex = CdPlayerTrackList.GetNextTrackIndex(CdTrackIndex, trackList.TrackCount);
            GameSettingsService.Instance.SetCdPlayerSelection(nextIndex, musicRepeat);
            CdTrackIndex = -1; // force the next refresh to apply
            RefreshCdPlayerSelection();
            if (!IsMusicPlaying)
            {
                PlayCdMusic();
            }
        }

        /// <summary>
        /// The realtime wait ignores Time.timeScale. The nested fade runs inside this same
        /// coroutine, so musicFadeRoutine covers it until the fade clears the handle.
        /// </summary>
        private IEnumerator PlayMusicLoopAfterDelayRoutine(float delaySeconds, float fadeDurationSeconds)
        {
            float delay = Mathf.Max(0f, delaySeconds);
            if (delay > 0f)
            {
                yield return new WaitForSecondsRealtime(delay);
            }

            if (StartupAudioGate.AllowsOnlyBootAndAmbience)
            {
                ClearFadeRoutine(LoopFadeTarget.Music);
                yield break;
            }

            if (!PrepareMusicForFade())
            {
                ClearFadeRoutine(LoopFadeTarget.Music);
                yield break;
            }

            ArmWebAudioRetryIfNeeded();
            yield return FadeLoopRoutine(musicLoopSource, ActiveMusicClip, musicLoopVolume, fadeDurationSeconds, LoopFadeTarget.Music);
        }

        // ----- Boot-time music self start ----------------------------

        private void HandleBootIsolationChanged(bool isActive)
        {
            // False means the last boot owner ended, so the self start is armed; true means a boot
            // began.
            if (!isActive)
            {
                ArmMusicSelfStart();
                return;
            }

            // Boot started (incl. a follow-up BIOS): make sure the tune is off and re-armable.
            StopFadeRoutine(ref musicSelfStartRoutine);
            StopFadeRoutine(ref musicFadeRoutine);
            musicWasPlaying = false;
            StopLoop(musicLoopSource);
        }

        /// <summary>
        /// Only one self-start routine runs at a time. It needs a music clip and an active, enabled
        /// component to start a coroutine.
        /// </summary>
        private void ArmMusicSelfStart()
        {
            if (musicSelfStartRoutine != null || ActiveMusicClip == null || !isActiveAndEnabled)
            {
                return;
            }

            musicSelfStartRoutine = StartCoroutine(MusicSelfStartRoutine());
        }

        /// <summary>
        /// The first check comes one second after arming, then once per second while the decision
        /// is Wait.
        /// </summary>
        private IEnumerator MusicSelfStartRoutine()
        {
            MusicSelfStartStep step;
            do
            {
                yield return new WaitForSecondsRealtime(1f);
                step = DecideMusicSelfStart(
                    ActiveMusicClip != null,
                    StartupAudioGate.AllowsOnlyBootAndAmbience,
                    BiosBootAnimator.IsBootActive,
                    InternetCafeGameRoot.HasInstance && InternetCafeGameRoot.Instance.IsRuntimeInitialized,
                    musicStoppedByPlayer || (musicLoopSource != null && musicLoopSource.isPlaying && musicLoopSource.clip == ActiveMusicClip),
                    musicFadeRoutine != null);
            }
            while (step == MusicSelfStartStep.Wait);

            musicSelfStartRoutine = null;
            // Done ends quietly; only Start plays the music, with the usual 5-second fade.
            if (step == MusicSelfStartStep.Start)
            {
                Debug.Log("GameStartupLoopAudioPlayer started the music loop itself: the BIOS start did not run.", this);
                PlayMusicLoop();
            }
        }

        /// <summary>
        /// The results of DecideMusicSelfStart.
        /// </summary>
        public enum MusicSelfStartStep
        {
            Wait,
            Start,
            Done
        }

        /// <summary>Pure decision for the delayed music self start.</summary>
        public static MusicSelfStartStep DecideMusicSelfStart(bool hasMusicClip, bool bootIsolationActive, bool bootWindowActive, bool runtimeReady, bool musicPlaying, bool musicStartScheduled)
        {
            // Done wins over Wait: no clip, music already playing or stopped by the player, or an
            // active gate ends the routine. For example, with a clip, no music and the gate off,
            // an active boot window gives Wait, and once the window ends and the runtime is ready
            // with no fade scheduled, it gives Start.
            if (!hasMusicClip || musicPlaying || bootIsolationActive)
            {
                return MusicSelfStartStep.Done;
            }

            if (musicStartScheduled || bootWindowActive || !runtimeReady)
            {
                return MusicSelfStartStep.Wait;
            }

            return MusicSelfStartStep.Start;
        }

        /// <summary>
        /// Replaces any running PC ambient fade.
        /// </summary>
        private void StartPcAmbientFade(float durationSeconds)
        {
            StopFadeRoutine(ref pcAmbientFadeRoutine);
            pcAmbientFadeRoutine = StartCoroutine(FadeLoopRoutine(pcAmbientLoopSource, pcAmbientLoopClip, pcAmbientLoopVolume, durationSeconds, LoopFadeTarget.PcAmbient));
        }

        /// <summary>
        /// Replaces any running cafe ambient fade.
        /// </summary>
        private void StartCafeAmbientFade(float durationSeconds)
        {
            StopFadeRoutine(ref cafeAmbientFadeRoutine);
            cafeAmbientFadeRoutine = StartCoroutine(FadeLoopRoutine(cafeAmbientLoopSource, cafeAmbientLoopClip, cafeAmbientLoopVolume, durationSeconds, LoopFadeTarget.CafeAmbient));
        }

        /// <summary>
        /// Fades linearly over unscaled time from the current volume, or from 0 if the source is
        /// not playing this clip. For example, starting at 0 toward 1 over 5 seconds, the volume is
        /// about 0.5 after 2.5 seconds. If the source's clip changes mid-fade, the later steps do
        /// nothing. A zero or negative duration sets the volume at once.
        /// </summary>
        private IEnumerator FadeLoopRoutine(AudioSource source, AudioClip clip, float targetVolume, float durationSeconds, LoopFadeTarget fadeTarget)
        {
            float duration = Mathf.Max(0f, durationSeconds);
            if (duration <= 0f)
            {
                SetLoopVolume(source, clip, targetVolume);
                ClearFadeRoutine(fadeTarget);
                yield break;
            }

            float elapsed = 0f;
            float startVolume = GetLoopVolume(source, clip);
            while (elapsed < duration)
            {
                float t = Mathf.Clamp01(elapsed / duration);
                SetLoopVolume(source, clip, Mathf.Lerp(startVolume, targetVolume, t));
                elapsed += Time.unscaledDeltaTime;
                yield return null;
            }

            SetLoopVolume(source, clip, targetVolume);
            ClearFadeRoutine(fadeTarget);
        }

        /// <summary>
        /// Stops the coroutine and nulls the handle; a null handle does nothing.
        /// </summary>
        private void StopFadeRoutine(ref Coroutine fadeRoutine)
        {
            if (fadeRoutine == null)
            {
                return;
            }

            StopCoroutine(fadeRoutine);
            fadeRoutine = null;
        }

        /// <summary>
        /// Called by a routine that ends by itself, so its handle does not keep looking active.
        /// </summary>
        private void ClearFadeRoutine(LoopFadeTarget fadeTarget)
        {
            switch (fadeTarget)
            {
                case LoopFadeTarget.Music:
                    musicFadeRoutine = null;
                    break;
                case LoopFadeTarget.PcAmbient:
                    pcAmbientFadeRoutine = null;
                    break;
                case LoopFadeTarget.CafeAmbient:
                    cafeAmbientFadeRoutine = null;
                    break;
            }
        }

        /// <summary>
        /// Reads 0 unless the source is playing exactly this clip.
        /// </summary>
        private static float GetLoopVolume(AudioSource source, AudioClip clip)
        {
            if (source == null || clip == null || source.clip != clip || !source.isPlaying)
            {
                return 0f;
            }

            return source.volume;
        }

        /// <summary>
        /// Sets the volume only while the source still plays this clip, clamped to 0..1.
        /// </summary>
        private static void SetLoopVolume(AudioSource source, AudioClip clip, float volume)
        {
            if (source == null || clip == null || source.clip != clip || !source.isPlaying)
            {
                return;
            }

            source.volume = Mathf.Clamp01(volume);
        }

        /// <summary>
        /// Stop is called only when the source is playing, and a null source is ignored.
        /// </summary>
        private static void StopLoop(AudioSource source)
        {
            if (source != null && source.isPlaying)
            {
                source.Stop();
            }
        }

        /// <summary>
        /// Forces looping, no play on awake, and fully 2D sound; PrepareMusicForFade sets the music
        /// loop flag again afterwards.
        /// </summary>
        private static void ConfigureAudioSource(AudioSource source)
        {
            if (source == null)
            {
                return;
            }

            source.loop = true;
            source.playOnAwake = false;
            source.spatialBlend = 0f;
        }

        /// <summary>
        /// Selects which handle ClearFadeRoutine nulls.
        /// </summary>
        private enum LoopFadeTarget
        {
            Music,
            PcAmbient,
            CafeAmbient
        }
    }
}
