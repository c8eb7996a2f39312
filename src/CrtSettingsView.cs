/*
 * Connects the Settings screen's CRT steppers, flicker and reduce-motion toggles and
 * restore-defaults button to the shared GameSettingsService singleton. Each control handler reads
 * the service's current CRT settings, changes one value and writes the whole set back through the
 * service. The service's SettingsChanged event drives Refresh, which repaints every control from
 * the stored settings. Listeners and the event subscription are added on enable and removed on
 * disable or destroy, so a disabled view neither reacts to clicks nor repaints.
 */
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// Presentation-only integration for the authored CRT controls in Settings.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class CrtSettingsView : MonoBehaviour
    {
        /// <summary>
        /// Selects which of the three stepped CRT values ChangeValue adjusts; the flicker flag has
        /// its own toggle handler instead.
        /// </summary>
        private enum CrtValue
        {
            Intensity,
            Scanlines,
            Curvature
        }

        [SerializeField]
        [Tooltip("Stepper used to scale the authored CRT master intensity from 0 to 125.")]
        private IntegerStepperBinding intensityStepper;

        [SerializeField]
        [Tooltip("Stepper used to scale the authored CRT scanline intensity from 0 to 125.")]
        private IntegerStepperBinding scanlinesStepper;

        [SerializeField]
        [Tooltip("Stepper used to scale the authored CRT curvature from 0 to 125.")]
        private IntegerStepperBinding curvatureStepper;

        /// <summary>
        /// Each stepper click moves its value by this amount; at the default 5, twenty clicks take
        /// a value from 0 to 100.
        /// </summary>
        [SerializeField]
        [Range(1, 100)]
        [Tooltip("Amount added or removed by each CRT stepper click.")]
        private int valueStep = 5;

        [SerializeField]
        [Tooltip("Toggle controlling the authored CRT flicker on both CRT layers.")]
        private Toggle flickerToggle;

        [SerializeField]
        [Tooltip("Toggle that stops moving CRT effects and screen shakes. Restore Defaults leaves it unchanged.")]
        private Toggle reduceMotionToggle;

        [SerializeField]
        [Tooltip("Button that restores the authored CRT defaults.")]
        private Button restoreDefaultsButton;

        /// <summary>
        /// The instance whose SettingsChanged event this view is attached to, kept so that same
        /// instance can be detached later even if the singleton has since changed.
        /// </summary>
        private GameSettingsService subscribedService;
        /// <summary>
        /// Limits the missing-service warning to one log until the service is found again.
        /// </summary>
        private bool warnedMissingService;

        private void OnEnable()
        {
            // Binding, then subscribing, then refreshing makes the controls show current values as
            // soon as the view is enabled, with later changes arriving through
            // HandleSettingsChanged.
            BindControls();
            SubscribeToService();
            Refresh();
        }

        private void OnDisable()
        {
            UnbindControls();
            UnsubscribeFromService();
        }

        private void OnDestroy()
        {
            // Repeats the OnDisable cleanup; both steps only remove what is still registered, so
            // running them twice leaves nothing behind.
            UnbindControls();
            UnsubscribeFromService();
        }

        /// <summary>
        /// Without a service the controls keep whatever they last showed.
        /// </summary>
        public void Refresh()
        {
            GameSettingsService service = ResolveService();
            if (service == null)
            {
                return;
            }

            CrtSettingsData crt = service.Current.crt;
            intensityStepper?.SetText(RegionalFormat.FormatPercent(crt.intensity, 0, 0));
            scanlinesStepper?.SetText(RegionalFormat.FormatPercent(crt.scanlines, 0, 0));
            curvatureStepper?.SetText(RegionalFormat.FormatPercent(crt.curvature, 0, 0));

            if (flickerToggle != null)
            {
                // SetIsOnWithoutNotify updates the toggle without raising onValueChanged, so
                // repainting from settings does not call HandleFlickerChanged and write the same
                // value back to the service.
                flickerToggle.SetIsOnWithoutNotify(crt.flicker);
            }

            if (reduceMotionToggle != null)
            {
                // Reduce motion is read from the service itself rather than from the CRT settings
                // block, which is why restoring CRT defaults does not change it.
                reduceMotionToggle.SetIsOnWithoutNotify(service.ReduceMotion);
            }
        }

        private void BindControls()
        {
            // For each stepper the first callback lowers the value by valueStep and the second
            // raises it.
            intensityStepper?.Bind(() => ChangeValue(CrtValue.Intensity, -valueStep), () => ChangeValue(CrtValue.Intensity, valueStep));
            scanlinesStepper?.Bind(() => ChangeValue(CrtValue.Scanlines, -valueStep), () => ChangeValue(CrtValue.Scanlines, valueStep));
            curvatureStepper?.Bind(() => ChangeValue(CrtValue.Curvature, -valueStep), () => ChangeValue(CrtValue.Curvature, valueStep));

            if (flickerToggle != null)
            {
                // Removing before adding keeps a single registration even if BindControls runs
                // more than once.
                flickerToggle.onValueChanged.RemoveListener(HandleFlickerChanged);
                flickerToggle.onValueChanged.AddListener(HandleFlickerChanged);
            }

            if (reduceMotionToggle != null)
            {
                reduceMotionToggle.onValueChanged.RemoveListener(HandleReduceMotionChanged);
                reduceMotionToggle.onValueChanged.AddListener(HandleReduceMotionChanged);
            }

            if (restoreDefaultsButton != null)
            {
                restoreDefaultsButton.onClick.RemoveListener(RestoreDefaults);
                restoreDefaultsButton.onClick.AddListener(RestoreDefaults);
            }
        }

        private void UnbindControls()
        {
            intensityStepper?.Unbind();
            scanlinesStepper?.Unbind();
            curvatureStepper?.Unbind();

            if (flickerToggle != null)
            {
                flickerToggle.onValueChanged.RemoveListener(HandleFlickerChanged);
            }

            if (reduceMotionToggle != null)
            {
                reduceMotionToggle.onValueChanged.RemoveListener(HandleReduceMotionChanged);
            }

            if (restoreDefaultsButton != null)
            {
                restoreDefaultsButton.onClick.RemoveListener(RestoreDefaults);
            }
        }

        /// <summary>
        /// Adjusts one CRT value by delta and clamps it to 0 to 125: with intensity at 123 and a
        /// step of 5, a raise gives 128, stored as 125; at 0, a lower gives -5, stored as 0.
        /// Nothing is repainted here; stepper text changes only through Refresh.
        /// </summary>
        private void ChangeValue(CrtValue value, int delta)
        {
            GameSettingsService service = ResolveService();
            if (service == null)
            {
                return;
            }

            CrtSettingsData crt = service.Current.crt;
            switch (value)
            {
                case CrtValue.Intensity:
                    crt.intensity = Mathf.Clamp(crt.intensity + delta, 0, 125);
                    break;
                case CrtValue.Scanlines:
                    crt.scanlines = Mathf.Clamp(crt.scanlines + delta, 0, 125);
                    break;
                case CrtValue.Curvature:
                    crt.curvature = Mathf.Clamp(crt.curvature + delta, 0, 125);
                    break;
            }

            // The full settings block is written back even though only one field changed.
            service.SetCrtSettings(crt);
        }

        private void HandleFlickerChanged(bool isOn)
        {
            GameSettingsService service = ResolveService();
            if (service == null)
            {
                return;
            }

            // Keeps the other CRT values as stored and replaces only the flicker flag.
            CrtSettingsData crt = service.Current.crt;
            crt.flicker = isOn;
            service.SetCrtSettings(crt);
        }

        private void HandleReduceMotionChanged(bool isOn)
        {
            ResolveService()?.SetReduceMotion(isOn);
        }

        private void RestoreDefaults()
        {
            ResolveService()?.RestoreCrtDefaults();
        }

        private void SubscribeToService()
        {
            GameSettingsService service = ResolveService();
            // Returns early when the resolved service is the one already attached, including when
            // both are null, so repeated enables never add the handler twice.
            if (service == subscribedService)
            {
                return;
            }

            // Detaches from any previous instance before attaching to the new one.
            UnsubscribeFromService();
            subscribedService = service;
            if (subscribedService != null)
            {
                subscribedService.SettingsChanged += HandleSettingsChanged;
            }
        }

        private void UnsubscribeFromService()
        {
            if (subscribedService != null)
            {
                subscribedService.SettingsChanged -= HandleSettingsChanged;
            }

            subscribedService = null;
        }

        private void HandleSettingsChanged()
        {
            Refresh();
        }

        /// <summary>
        /// Returns the singleton when one exists and resets the warning flag, so a later loss of
        /// the service is logged again; otherwise logs once and returns null, which every caller
        /// treats as a reason to do nothing.
        /// </summary>
        private GameSettingsService ResolveService()
        {
            if (GameSettingsService.HasInstance)
            {
                warnedMissingService = false;
                return GameSettingsService.Instance;
            }

            if (!warnedMissingService)
            {
                warnedMissingService = true;
                Debug.LogWarning("CrtSettingsView requires an active GameSettingsService.", this);
            }

            return null;
        }
    }
}
