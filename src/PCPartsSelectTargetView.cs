/*
 * Wraps the select-target callout: shows or hides its root, ties the button's interactability to
 * that visibility, and re-raises the button's click as SelectTargetClicked. Initialization runs on
 * Awake, OnEnable and every SetVisible call, filling in the root and button when they are
 * unassigned.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    public sealed class PCPartsSelectTargetView : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Root GameObject for the select-target group. Uses this GameObject when empty.")]
        private GameObject root;

        [SerializeField]
        [Tooltip("Button that will open target selection in a later phase. No-op for now.")]
        private Button SelectTarget_BTN;

        [SerializeField]
        [Tooltip("Optional TextMeshPro label for the select-target callout.")]
        private TMPro.TMP_Text SelectTarget_TXT;

        [SerializeField]
        [Tooltip("Optional image for the select-target callout.")]
        private Image SelectTarget_IMG;

        /// <summary>
        /// Records that a click listener was added, so OnDestroy removes it only in that case.
        /// </summary>
        private bool listenerBound;
        /// <summary>
        /// Limits the missing-button warning to one log per instance.
        /// </summary>
        private bool warnedNoButton;

        public event Action SelectTargetClicked;

        private void Awake()
        {
            EnsureInitialized();
        }

        private void OnEnable()
        {
            EnsureInitialized();
        }

        private void OnDestroy()
        {
            if (SelectTarget_BTN != null && listenerBound)
            {
                SelectTarget_BTN.onClick.RemoveListener(HandleSelectTargetClicked);
            }

            listenerBound = false;
        }

        public void SetVisible(bool visible)
        {
            EnsureInitialized();
            var targetRoot = root != null ? root : gameObject;
            targetRoot.SetActive(visible);

            if (SelectTarget_BTN != null)
            {
                // A hidden callout also gets a non-interactable button, and showing it restores
                // interactability.
                SelectTarget_BTN.interactable = visible;
            }
        }

        private void EnsureInitialized()
        {
            if (root == null)
            {
                root = gameObject;
            }

            if (SelectTarget_BTN == null)
            {
                // Falls back to the first Button among the children, inactive ones included.
                SelectTarget_BTN = GetComponentInChildren<Button>(true);
            }

            if (SelectTarget_IMG != null)
            {
                // The image is made to ignore raycasts so it does not intercept pointer events
                // meant for the button.
                SelectTarget_IMG.raycastTarget = false;
            }

            if (SelectTarget_BTN == null)
            {
                if (!warnedNoButton)
                {
                    warnedNoButton = true;
                    Debug.LogWarning("PCPartsSelectTargetView has no SelectTarget button assigned.", this);
                }

                return;
            }

            // Removing before adding keeps a single listener despite repeated initialization.
            SelectTarget_BTN.onClick.RemoveListener(HandleSelectTargetClicked);
            SelectTarget_BTN.onClick.AddListener(HandleSelectTargetClicked);
            listenerBound = true;
        }

        private void HandleSelectTargetClicked()
        {
            SelectTargetClicked?.Invoke();
        }
    }
}
