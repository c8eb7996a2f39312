/*
 * Shows a dashboard card for the current network. Refresh builds a snapshot from the game context
 * when one is available, or from a null context otherwise. It writes the network name, picks an
 * icon through a fallback chain, and asks an optional nested panel to redraw.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    public sealed class DashboardNetworkCardView : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("TextMeshPro label for the current network name.")]
        private TMP_Text NetworkName_TXT;

        [SerializeField]
        [Tooltip("Optional network icon image.")]
        private Image Network_IMG;

        [SerializeField]
        [Tooltip("Optional full Dashboard network panel view on this card.")]
        private DashboardNetworkPanelView networkPanelView;

        [SerializeField]
        [Tooltip("Optional window button visual image.")]
        private Image Win_BTN;

        private PcVisualDefaultsProvider visualDefaultsProvider;

        public void SetVisible(bool visible)
        {
            gameObject.SetActive(visible);
        }

        public void Refresh()
        {
            DashboardNetworkSnapshot snapshot = GetSnapshot();

            if (NetworkName_TXT != null)
            {
                NetworkName_TXT.text = snapshot.NetworkName;
                // The display settings are applied again on each refresh. Every visual is made a
                // non-raycast target so the card does not catch pointer input.
                NetworkName_TXT.textWrappingMode = TextWrappingModes.NoWrap;
                NetworkName_TXT.raycastTarget = false;
            }

            if (Network_IMG != null)
            {
                // The icon comes from the snapshot first, then from the visual defaults, then from
                // whatever sprite the image already holds.
                Sprite icon = snapshot.Icon != null ? snapshot.Icon : GetFallbackNetworkIcon();
                PcIconVisualResolver.ApplyIcon(Network_IMG, icon);
                Network_IMG.raycastTarget = false;
            }

            if (Win_BTN != null)
            {
                Win_BTN.enabled = true;
                Win_BTN.raycastTarget = false;
            }

            if (networkPanelView != null)
            {
                networkPanelView.RefreshNow();
            }
        }

        private DashboardNetworkSnapshot GetSnapshot()
        {
            // All three checks must pass before the live context is used. Otherwise the snapshot
            // is built from null.
            if (InternetCafeGameRoot.HasInstance &&
                InternetCafeGameRoot.Instance.HasContext &&
                InternetCafeGameRoot.TryGetContext(out InternetCafeGameContext context))
            {
                return DashboardNetworkSnapshot.FromContext(context);
            }

            return DashboardNetworkSnapshot.FromContext(null);
        }

        private Sprite GetFallbackNetworkIcon()
        {
            // The provider field is passed by ref so the resolver can store a provider it finds
            // for later calls.
            PcVisualDefaults defaults = PcIconVisualResolver.ResolveVisualDefaults(this, ref visualDefaultsProvider);
            if (defaults != null && defaults.DefaultNetworkIcon != null)
            {
                return defaults.DefaultNetworkIcon;
            }

            return Network_IMG != null ? Network_IMG.sprite : null;
        }
    }
}
