/*
 * Shows the selected PC's name and icon in the dashboard header. Render stores the latest snapshot
 * so that the name can be reapplied when a LanguageChanged event arrives. The subscription is made
 * on enable, only if the game root exists, and is disposed on disable. With no selection, the
 * label shows the shared no-selection text and ApplyIcon receives a null sprite.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    public sealed class SelectedPcHeaderView : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Optional image for the selected PC.")]
        private Image SelectedPC_IMG;
        [SerializeField]
        [Tooltip("TextMeshPro label for the selected PC name.")]
        private TMP_Text SelectedPC_NameTXT;

        private PcVisualDefaultsProvider visualDefaultsProvider;
        /// <summary>
        /// This holds the last rendered snapshot. It stays null until the first Render, so the
        /// header shows the no-selection text until then.
        /// </summary>
        private DashboardSelectedPcSnapshot currentSnapshot;
        private IDisposable languageChangedSubscription;

        private void OnEnable()
        {
            // The text is reapplied on enable because a language change made while disabled had no
            // subscriber to update it.
            BindLanguageChangedEvent();
            ApplyHeaderText();
        }

        private void OnDisable()
        {
            languageChangedSubscription?.Dispose();
            languageChangedSubscription = null;
        }

        public void Render(DashboardSelectedPcSnapshot snapshot)
        {
            currentSnapshot = snapshot;
            ApplyHeaderText();

            if (SelectedPC_IMG == null)
            {
                return;
            }

            PcIconVisualResolver.ApplyIcon(SelectedPC_IMG, GetIcon(snapshot));
        }

        private void BindLanguageChangedEvent()
        {
            // Disposing first ensures that only one subscription is held, even if this runs twice
            // without OnDisable in between.
            languageChangedSubscription?.Dispose();
            languageChangedSubscription = null;
            if (InternetCafeGameRoot.HasInstance)
            {
                languageChangedSubscription = InternetCafeGameRoot.Instance.ApplicationEvents.Subscribe<LanguageChanged>(_ => ApplyHeaderText());
            }
        }

        private void ApplyHeaderText()
        {
            if (currentSnapshot != null && currentSnapshot.HasSelection)
            {
                SetText(SelectedPC_NameTXT, currentSnapshot.HeaderText);
                return;
            }

            SetText(SelectedPC_NameTXT, DashboardSelectedPcSnapshot.GetNoPcSelectedText());
        }

        private Sprite GetIcon(DashboardSelectedPcSnapshot snapshot)
        {
            if (snapshot == null || !snapshot.HasSelection)
            {
                return null;
            }

            PcVisualDefaults visualDefaults = VisualDefaults;
            // Without visual defaults, the snapshot's own icon is used as it is. Otherwise, the
            // resolver picks the slot icon from the snapshot's icon, whether a PC is present and
            // whether it is complete.
            return visualDefaults == null
                ? snapshot.PcIcon
                : PcIconVisualResolver.ResolveSlotIcon(
                    visualDefaults,
                    snapshot.PcIcon,
                    snapshot.HasPc,
                    snapshot.IsComplete);
        }

        private PcVisualDefaults VisualDefaults
        {
            // The provider field is passed by reference so the resolver can store the provider it
            // finds for later reads.
            get { return PcIconVisualResolver.ResolveVisualDefaults(this, ref visualDefaultsProvider); }
        }

        private static void SetText(TMP_Text text, string value)
        {
            if (text != null)
            {
                text.text = value ?? string.Empty;
            }
        }
    }
}
