/*
 * Plays the franchise world panel's sounds, each scaled by the game's default button click volume,
 * which is read when the component is enabled. Blips rotate across a pool of sources and retune
 * each one to a random pentatonic step. Every other sound goes through one shared effects source
 * at its normal pitch. Every request first passes CanPlay, which refuses while the component is
 * inactive or while StartupAudioGate allows only boot and ambience; only the inactive refusals are
 * counted. Per-sound play counts, the blocked count and the shortest blip gap build up until
 * ResetStats clears them.
 */
using UnityEngine;
using UnityEngine.Serialization;

namespace InternetCafeIdle
{
    /// <summary>
    /// Plays the Global Presence panel's sounds: a pentatonic cafe blip per region,
    /// ring, whoosh, fax, dial, region jingle, finale. They sit under UiSfxService's
    /// button click ceiling.
    /// </summary>
    public sealed class FranchiseWorldSfxPlayer : MonoBehaviour
    {
        [Header("Sources")]
        [SerializeField, Tooltip("AudioSources for the cafe blips, used in turn (each blip sets its source's pitch).")]
        private AudioSource[] blipSources = new AudioSource[0];

        [SerializeField, Tooltip("AudioSource for every sound except the blips (pitch stays 1).")]
        private AudioSource effectsSource;

        [Header("Clips")]
        [SerializeField, Tooltip("Blip per region (Europe, Americas, Asia, Rest of World); a fifth is a spare.")]
        private AudioClip[] blipClips = new AudioClip[0];

        [SerializeField, Tooltip("A cafe calls head office (two ring bursts).")]
        private AudioClip ringClip;

        [SerializeField, Tooltip("A Trial CD leaves head office.")]
        private AudioClip whooshClip;

        [SerializeField, Tooltip("A rival's fax arrives.")]
        private AudioClip faxClip;

        [SerializeField, Tooltip("The panel's first reveal (dial-up).")]
        private AudioClip dialClip;

        [SerializeField, Tooltip("A region is complete.")]
        private AudioClip regionCompleteClip;

        [SerializeField, Tooltip("1998 / 1998: the finale.")]
        private AudioClip finaleClip;

        [Header("Volumes (share of the game's button click volume)")]
        [SerializeField, Range(0f, 1f), Tooltip("Cafe blip.")]
        private float blipVolume = 0.3f;

        [SerializeField, Range(0f, 1f), Tooltip("Call ring.")]
        private float ringVolume = 0.5f;

        [SerializeField, Range(0f, 1f), Tooltip("Trial CD whoosh.")]
        private float whooshVolume = 0.55f;

        [SerializeField, Range(0f, 1f), Tooltip("Fax chirp.")]
        private float faxVolume = 0.5f;

        [SerializeField, Range(0f, 1f), Tooltip("Reveal dial-up.")]
        private float dialVolume = 0.6f;

        [SerializeField, Range(0f, 1f), Tooltip("Region complete jingle.")]
        private float regionCompleteVolume = 0.6f;

        [SerializeField, Range(0f, 1f), Tooltip("Finale.")]
        private float finaleVolume = 0.8f;

        [Header("Rate")]
        [SerializeField, Min(0f), Tooltip("Shortest time between two blips (unscaled seconds; the mockup uses 0.11).")]
        private float blipMinGapSeconds = 0.11f;

        /// <summary>
        /// Sizes playCounts, so each FranchiseWorldSound value used here must cast to an index from
        /// 0 to 6.
        /// </summary>
        private const int SoundCount = 7;

        /// <summary>
        /// Semitone offsets of a major pentatonic scale across one octave; PlayBlip turns the
        /// chosen step into a pitch ratio.
        /// </summary>
        private static readonly int[] PentatonicSteps = { 0, 2, 4, 7, 9, 12 };

        private readonly int[] playCounts = new int[SoundCount];

        /// <summary>
        /// Index of the blip source the next blip uses; it wraps back to 0 after the last source.
        /// </summary>
        private int nextBlipSource;
        /// <summary>
        /// Starts at negative infinity so the first blip's gap is infinite and always clears the
        /// minimum gap check.
        /// </summary>
        private float lastBlipTime = float.NegativeInfinity;
        /// <summary>
        /// Multiplier taken from the button click volume and clamped to 0..1; it stays 1 when no
        /// UiSfxService instance exists at enable time.
        /// </summary>
        private float clickCeiling = 1f;

        /// <summary>Play requests refused because the player was inactive, since the last <see cref="ResetStats"/>.</summary>
        public int BlockedCount { get; private set; }

        /// <summary>Shortest time between two played blips since the last <see cref="ResetStats"/>.</summary>
        public float ShortestBlipGap { get; private set; } = float.PositiveInfinity;

        public int GetPlayCount(FranchiseWorldSound sound)
        {
            // Throws if the cast enum value falls outside the seven slots.
            return playCounts[(int)sound];
        }

        public void ResetStats()
        {
            System.Array.Clear(playCounts, 0, playCounts.Length);
            BlockedCount = 0;
            ShortestBlipGap = float.PositiveInfinity;
        }

        private void OnEnable()
        {
            // The gate handler is attached here and removed in OnDisable, so isolation stops
            // sounds only while this component is enabled.
            StartupAudioGate.BootIsolationChanged += HandleBootIsolationChanged;
            // Read once per enable: later changes to the click volume apply only after the
            // component is disabled and enabled again.
            clickCeiling = UiSfxService.Instance != null
                ? Mathf.Clamp01(UiSfxService.Instance.GetDefaultButtonClickSettings().Volume)
                : 1f;
        }

        private void OnDisable()
        {
            StartupAudioGate.BootIsolationChanged -= HandleBootIsolationChanged;
            // Cuts any one-shots still sounding, so disabling the component leaves nothing
            // playing.
            StopAll();
        }

        private void OnValidate()
        {
            blipMinGapSeconds = Mathf.Max(0f, blipMinGapSeconds);
        }

        /// <summary>
        /// A cafe beeps for its region. Skipped (not queued) while the last blip is
        /// under <see cref="blipMinGapSeconds"/> away; each blip picks a random
        /// pentatonic pitch step.
        /// </summary>
        public void PlayBlip(int region)
        {
            // Returns silently when there is nothing to play on; an inactive component also adds
            // to BlockedCount inside CanPlay.
            if (!CanPlay() || blipSources.Length == 0 || blipClips.Length == 0)
            {
                return;
            }

            float now = Time.unscaledTime;
            float gap = now - lastBlipTime;
            // Blips that come too close are dropped rather than delayed, and lastBlipTime is left
            // unchanged, so the next blip measures from the last one that played. E.g. blips at
            // 0.00, 0.05 and 0.12 s with a 0.11 s gap: the second is dropped and the third plays,
            // because 0.12 ≥ 0.11.
            if (gap < blipMinGapSeconds)
            {
                return;
            }

            // Out-of-range regions fall back to the nearest clip: region -1 uses clip 0, and
            // region 9 with five clips uses clip 4.
            AudioClip clip = blipClips[Mathf.Clamp(region, 0, blipClips.Length - 1)];
            AudioSource source = blipSources[nextBlipSource];
            // The rotation advances before the null check, so a missing source or clip still moves
            // the turn on.
            nextBlipSource = (nextBlipSource + 1) % blipSources.Length;
            if (clip == null || source == null)
            {
                return;
            }

            // The first played blip has an infinite gap, which never lowers the recorded shortest
            // gap.
            if (gap < ShortestBlipGap)
            {
                ShortestBlipGap = gap;
            }

            lastBlipTime = now;
            int step = PentatonicSteps[Random.Range(0, PentatonicSteps.Length)];
            // Each 12 semitones doubles the pitch: step 7 gives 2^(7/12) ≈ 1.498, and step 12
            // gives 2.
            source.pitch = Mathf.Pow(2f, step / 12f);
            // E.g. blipVolume 0.3 with a click volume of 0.8 plays at 0.24.
            source.PlayOneShot(clip, blipVolume * clickCeiling);
            playCounts[(int)FranchiseWorldSound.Blip]++;
        }

        public void PlayRing()
        {
            Play(FranchiseWorldSound.Ring, ringClip, ringVolume);
        }

        public void PlayWhoosh()
        {
            Play(FranchiseWorldSound.Whoosh, whooshClip, whooshVolume);
        }

        public void PlayFax()
        {
            Play(FranchiseWorldSound.Fax, faxClip, faxVolume);
        }

        public void PlayDial()
        {
            Play(FranchiseWorldSound.Dial, dialClip, dialVolume);
        }

        public void PlayRegionComplete()
        {
            Play(FranchiseWorldSound.RegionComplete, regionCompleteClip, regionCompleteVolume);
        }

        public void PlayFinale()
        {
            Play(FranchiseWorldSound.Finale, finaleClip, finaleVolume);
        }

        /// <summary>Stops every sound this player started.</summary>
        public void StopAll()
        {
            if (effectsSource != null)
            {
                effectsSource.Stop();
            }

            for (int i = 0; i < blipSources.Length; i++)
            {
                if (blipSources[i] != null)
                {
                    blipSources[i].Stop();
                }
            }
        }

        /// <summary>
        /// Shared path for all non-blip sounds. A missing clip or effects source skips the play
        /// without counting it.
        /// </summary>
        private void Play(FranchiseWorldSound sound, AudioClip clip, float volume)
        {
            if (!CanPlay() || clip == null || effectsSource == null)
            {
                return;
            }

            effectsSource.PlayOneShot(clip, volume * clickCeiling);
            playCounts[(int)sound]++;
        }

        private bool CanPlay()
        {
            // Only this inactive case counts as blocked; a refusal by the startup gate is not
            // counted.
            if (!isActiveAndEnabled)
            {
                BlockedCount++;
                return false;
            }

            return !StartupAudioGate.AllowsOnlyBootAndAmbience;
        }

        private void HandleBootIsolationChanged(bool isActive)
        {
            // Only the switch into isolation stops sounds. Leaving isolation does nothing, and
            // later requests can play again.
            if (isActive)
            {
                StopAll();
            }
        }
    }
}
