/*
 * Presents the sound settings held by the GameSettingsService singleton through four volume
 * steppers and a mute-in-background toggle. Clicks go through ChangeVolume or
 * HandleMuteInBackgroundChanged, which read the service's current sound data, modify it and hand
 * it back through SetSoundSettings. The view subscribes to the service's SettingsChanged event and
 * redraws through Refresh whenever it fires, so the labels follow changes from any source. Several
 * paths look the service up lazily, so the view attaches to it whenever it becomes available.
 */
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    public sealed class SoundSettingsView : MonoBehaviour
    {
        private const int MinimumVolume = 0;
        private const int MaximumVolume = 100;

        /// <summary>
        /// Each click moves a volume by this amount, and ClampVolume keeps the result within 0 to
        /// 100.
        /// </summary>
        [SerializeField]
        [Min(1f)]
        [Tooltip("Amount added or removed by each volume stepper click.")]
        private int volumeStep = 5;

        [SerializeField]
        [Tooltip("Stepper used to edit the master volume percentage.")]
        private IntegerStepperBinding masterVolumeStepper;

        [SerializeField]
        [Tooltip("Stepper used to edit the music volume percentage.")]
        private IntegerStepperBinding musicVolumeStepper;

        [SerializeField]
        [Tooltip("Stepper used to edit the sound effects volume percentage.")]
        private IntegerStepperBinding soundEffectsVolumeStepper;

        [SerializeField]
        [Tooltip("Stepper used to edit the ambiance volume percentage.")]
        private IntegerStepperBinding ambianceVolumeStepper;

        [SerializeField]
        [Tooltip("Toggle that mutes all audio while the application is unfocused or paused.")]
        private Toggle muteInBackgroundToggle;

        /// <summary>
        /// Holds the service instance whose SettingsChanged event currently has
        /// HandleSettingsChanged attached, or null when the view is not subscribed.
        /// </summary>
        private GameSettingsService subscribedSettingsService;

        private void OnEnable()
        {
            BindControls();
            SubscribeToSettingsService();
            Refresh();
        }

        private void Start()
        {
            // Start repeats the subscription, so a service that did not exist when OnEnable ran is
            // picked up here.
            SubscribeToSettingsService();
            Refresh();
        }

        private void OnDisable()
        {
            UnbindControls();
            UnsubscribeFromSettingsService();
        }

        /// <summary>
        /// OnDestroy repeats the cleanup. Both calls have no effect when nothing is bound or
        /// subscribed.
        /// </summary>
        private void OnDestroy()
        {
            UnbindControls();
            UnsubscribeFromSettingsService();
        }

        public void Refresh()
        {
            SubscribeToSettingsService();
            GameSettingsService settingsService = subscribedSettingsService;
            if (settingsService == null)
            {
                // With no service available, the labels and toggle keep whatever they last showed.
                return;
            }

            // Missing sound data is shown as a newly constructed SoundSettingsData, so the labels
            // display its default values instead of staying stale.
            SoundSettingsData sound = settingsService.Current.sound ?? new SoundSettingsData();
            masterVolumeStepper?.SetText(RegionalFormat.FormatPercent(sound.masterVolume));
            musicVolumeStepper?.SetText(RegionalFormat.FormatPercent(sound.musicVolume));
            soundEffectsVolumeStepper?.SetText(RegionalFormat.FormatPercent(sound.soundEffectsVolume));
            ambianceVolumeStepper?.SetText(RegionalFormat.FormatPercent(sound.ambianceVolume));

            if (muteInBackgroundToggle != null)
            {
                // Setting the toggle without notification keeps the refresh from invoking
                // HandleMuteInBackgroundChanged and writing the same value back to the service.
                muteInBackgroundToggle.SetIsOnWithoutNotify(sound.muteInBackground);
            }
        }

        private void BindControls()
        {
            masterVolumeStepper?.Bind(DecreaseMasterVolume, IncreaseMasterVolume);
            musicVolumeStepper?.Bind(DecreaseMusicVolume, IncreaseMusicVolume);
            soundEffectsVolumeStepper?.Bind(DecreaseSoundEffectsVolume, IncreaseSoundEffectsVolume);
            ambianceVolumeStepper?.Bind(DecreaseAmbianceVolume, IncreaseAmbianceVolume);

            if (muteInBackgroundToggle != null)
            {
                // Removing before adding keeps a single listener across repeated OnEnable calls.
                // The steppers get the same guarantee because Bind unbinds first.
                muteInBackgroundToggle.onValueChanged.RemoveListener(HandleMuteInBackgroundChanged);
                muteInBackgroundToggle.onValueChanged.AddListener(HandleMuteInBackgroundChanged);
            }
        }

        private void UnbindControls()
        {
            masterVolumeStepper?.Unbind();
            musicVolumeStepper?.Unbind();
            soundEffectsVolumeStepper?.Unbind();
            ambianceVolumeStepper?.Unbind();
            if (muteInBackgroundToggle != null)
            {
                muteInBackgroundToggle.onValueChanged.RemoveListener(HandleMuteInBackgroundChanged);
            }
        }

        private void SubscribeToSettingsService()
        {
            // This compares against the current singleton, so the handler moves to a replaced
            // service instance. If the service has vanished, subscribedSettingsService ends up
            // null.
            GameSettingsService settingsService = GameSettingsService.HasInstance ? GameSettingsService.Instance : null;
            if (subscribedSettingsService == settingsService)
            {
                return;
            }

            UnsubscribeFromSettingsService();
            subscribedSettingsService = settingsService;
            if (subscribedSettingsService != null)
            {
                subscribedSettingsService.SettingsChanged += HandleSettingsChanged;
            }
        }

        private void UnsubscribeFromSettingsService()
        {
            if (subscribedSettingsService != null)
            {
                subscribedSettingsService.SettingsChanged -= HandleSettingsChanged;
                subscribedSettingsService = null;
            }
        }

        private void HandleSettingsChanged()
        {
            Refresh();
        }

        private void DecreaseMasterVolume()
        {
            // Trace with volumeStep 5: a master volume of 98 plus 5 is 103, clamped to 100; a
            // volume of 0 minus 5 is -5, clamped to 0.
            ChangeVolume((sound, delta) => sound.masterVolume = ClampVolume(sound.masterVolume + delta), -volumeStep);
        }

        private void IncreaseMasterVolume()
        {
            ChangeVolume((sound, delta) => sound.masterVolume = ClampVolume(sound.masterVolume + delta), volumeStep);
        }

        private void DecreaseMusicVolume()
        {
            ChangeVolume((sound, delta) => sound.musicVolume = ClampVolume(sound.musicVolume + delta), -volumeStep);
        }

        private void IncreaseMusicVolume()
        {
            ChangeVolume((sound, delta) => sound.musicVolume = ClampVolume(sound.musicVolume + delta), volumeStep);
        }

        private void DecreaseSoundEffectsVolume()
        {
            ChangeVolume((sound, delta) => sound.soundEffectsVolume = ClampVolume(sound.soundEffectsVolume + delta), -volumeStep);
        }

        private void IncreaseSoundEffectsVolume()
        {
            ChangeVolume((sound, delta) => sound.soundEffectsVolume = ClampVolume(sound.soundEffectsVolume + delta), volumeStep);
        }

        private void DecreaseAmbianceVolume()
        {
            ChangeVolume((sound, delta) => sound.ambianceVolume = ClampVolume(sound.ambianceVolume + delta), -volumeStep);
        }

        private void IncreaseAmbianceVolume()
        {
            ChangeVolume((sound, delta) => sound.ambianceVolume = ClampVolume(sound.ambianceVolume + delta), volumeStep);
        }

        private void ChangeVolume(System.Action<SoundSettingsData, int> applyChange, int delta)
        {
            GameSettingsService settingsService = ResolveSettingsService();
            if (settingsService == null)
            {
                return;
            }

            // applyChange mutates the object obtained here, or a new default one when sound is
            // null, and the result is then handed to SetSoundSettings.
            SoundSettingsData sound = settingsService.Current.sound ?? new SoundSettingsData();
            applyChange(sound, delta);
            settingsService.SetSoundSettings(sound);
        }

        private void HandleMuteInBackgroundChanged(bool isMuted)
        {
            GameSettingsService settingsService = ResolveSettingsService();
            if (settingsService == null)
            {
                return;
            }

            SoundSettingsData sound = settingsService.Current.sound ?? new SoundSettingsData();
            // This is the same read-modify-write as ChangeVolume, but it changes only the mute
            // flag and leaves the volumes as they were read.
            sound.muteInBackground = isMuted;
            settingsService.SetSoundSettings(sound);
        }

        private GameSettingsService ResolveSettingsService()
        {
            // Going through SubscribeToSettingsService means a click also attaches the view to any
            // service that has appeared since the last refresh.
            SubscribeToSettingsService();
            return subscribedSettingsService;
        }

        private static int ClampVolume(int value)
        {
            return Mathf.Clamp(value, MinimumVolume, MaximumVolume);
        }
    }
}
