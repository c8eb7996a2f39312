using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// The fax window: a rival chain's letter to head office, headed in the chain's colour with
    /// its name and region. OK closes it. Driven by <see cref="FranchiseWorldMoments"/>.
    /// </summary>
    public sealed class FranchiseWorldFaxView : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Header strip, tinted in the chain's colour.")]
        private Image headerStripe;

        [SerializeField]
        [Tooltip("Sender line: the chain's name.")]
        private TMP_Text senderText;

        [SerializeField]
        [Tooltip("Region line under the sender.")]
        private TMP_Text regionText;

        [SerializeField]
        [Tooltip("The letter.")]
        private TMP_Text bodyText;

        [SerializeField]
        [Tooltip("OK button.")]
        private Button okButton;

        /// <summary>Whether the fax is on the desk.</summary>
        public bool IsShown
        {
            get { return gameObject.activeSelf; }
        }

        private void Awake()
        {
            if (okButton != null)
            {
                okButton.onClick.AddListener(Close);
            }
        }

        private void OnDestroy()
        {
            if (okButton != null)
            {
                okButton.onClick.RemoveListener(Close);
            }
        }

        /// <summary>Fills the fax and shows it.</summary>
        public void Show(Color32 chainColor, string chain, string region, string body)
        {
            if (headerStripe != null)
            {
                headerStripe.color = chainColor;
            }
            if (senderText != null)
            {
                senderText.text = chain;
            }
            if (regionText != null)
            {
                regionText.text = region;
            }
            if (bodyText != null)
            {
                bodyText.text = body;
            }
            if (!gameObject.activeSelf)
            {
                gameObject.SetActive(true);
            }
        }

        /// <summary>Takes the fax off the desk.</summary>
        public void Close()
        {
            if (gameObject.activeSelf)
            {
                gameObject.SetActive(false);
            }
        }
    }
}
