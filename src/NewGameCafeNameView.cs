/*
 * Runs the modal where the player names a cafe before a new game starts. Its visibility follows
 * the game root's IsWaitingForCafeName flag, which is checked on Start, on enable and through
 * RefreshVisibility. Typed characters are screened one at a time and whole-text changes are
 * filtered afterwards. The start button or submit key then trims and validates the name before
 * asking the game root to start, and any failure appears in the error label, which also resizes
 * the panel. A language-change subscription, held only while the view is enabled, re-localizes the
 * placeholder suggestion and the current error.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    public sealed class NewGameCafeNameView : MonoBehaviour
    {
        /// <summary>
        /// Panel height while the error label is hidden; SetError switches to the 500 height below
        /// whenever a message is shown.
        /// </summary>
        private const float PanelHeightWithoutError = 480f;
        private const float PanelHeightWithError = 500f;

        /// <summary>
        /// Localization keys for suggested names; one is picked at random for the placeholder and
        /// for the random-name button.
        /// </summary>
        private static readonly string[] RandomCafeNameKeys =
        {
            "newgame.suggested_name.01",
            "newgame.suggested_name.02",
            "newgame.suggested_name.03",
            "newgame.suggested_name.04",
            "newgame.suggested_name.05",
            "newgame.suggested_name.06",
            "newgame.suggested_name.07",
            "newgame.suggested_name.08",
            "newgame.suggested_name.09",
            "newgame.suggested_name.10",
            "newgame.suggested_name.11",
            "newgame.suggested_name.12",
            "newgame.suggested_name.13",
            "newgame.suggested_name.14",
            "newgame.suggested_name.15",
            "newgame.suggested_name.16",
            "newgame.suggested_name.17",
            "newgame.suggested_name.18",
            "newgame.suggested_name.19",
            "newgame.suggested_name.20",
            "newgame.suggested_name.21",
            "newgame.suggested_name.22",
            "newgame.suggested_name.23",
            "newgame.suggested_name.24",
            "newgame.suggested_name.25",
            "newgame.suggested_name.26",
            "newgame.suggested_name.27",
            "newgame.suggested_name.28",
        };

        [SerializeField]
        [Tooltip("Modal root that blocks normal play while the cafe name is required.")]
        private GameObject root;

        [SerializeField]
        [Tooltip("TextMeshPro input field for the cafe name.")]
        private TMP_InputField cafeNameInput;

        [SerializeField]
        [Tooltip("Button that starts a new game with the entered cafe name.")]
        private Button startButton;

        [SerializeField]
        [Tooltip("Optional error label shown for invalid cafe names.")]
        private TMP_Text errorText;

        [SerializeField]
        [Tooltip("Optional button that fills the input with a random cafe name.")]
        private Button randomNameButton;

        /// <summary>
        /// Kept so OnDestroy can tell whether the field's validator is still this one before
        /// clearing it.
        /// </summary>
        private TMP_InputField.OnValidateInput cafeNameInputValidator;
        /// <summary>
        /// Non-null while subscribed; the null check in BindLanguageChangedEvent stops OnEnable and
        /// Start from subscribing twice.
        /// </summary>
        private IDisposable languageChangedSubscription;
        /// <summary>
        /// Set only for errors that come from a localization key, so RefreshLocalizedContent can
        /// fetch them again in the new language; validator and runtime messages leave it null.
        /// </summary>
        private string currentErrorLocalizationKey;

        private void Awake()
        {
            if (cafeNameInput != null)
            {
                // The field itself caps the name at 20 characters.
                cafeNameInput.characterLimit = 20;
                cafeNameInputValidator = ValidateCafeNameInput;
                cafeNameInput.onValidateInput = cafeNameInputValidator;
                // Value changes run the whole-text filter and clear the error, and a submit goes
                // through the same path as the start button.
                cafeNameInput.onValueChanged.AddListener(HandleNameChanged);
                cafeNameInput.onSubmit.AddListener(HandleNameSubmitted);
            }

            if (startButton != null)
            {
                startButton.onClick.AddListener(HandleStartClicked);
            }

            if (randomNameButton != null)
            {
                randomNameButton.onClick.AddListener(HandleRandomNameClicked);
            }

            SetError(string.Empty);
        }

        private void Start()
        {
            // OnEnable runs before Start, so if the game root did not exist yet at enable time,
            // this later call gives binding and the visibility check a second chance.
            BindLanguageChangedEvent();
            RefreshVisibility();
        }

        private void OnEnable()
        {
            BindLanguageChangedEvent();
            RefreshVisibility();
        }

        private void OnDisable()
        {
            // Dropping the subscription on disable means a hidden view does not react to language
            // changes; OnEnable binds again.
            ClearLanguageChangedEvent();
        }

        private void OnDestroy()
        {
            ClearLanguageChangedEvent();

            if (cafeNameInput != null)
            {
                cafeNameInput.onValueChanged.RemoveListener(HandleNameChanged);
                cafeNameInput.onSubmit.RemoveListener(HandleNameSubmitted);
                // Clears the validator only when it is still the delegate installed in Awake,
                // leaving one set by other code in place.
                if (cafeNameInput.onValidateInput == cafeNameInputValidator)
                {
                    cafeNameInput.onValidateInput = null;
                }
            }

            if (startButton != null)
            {
                startButton.onClick.RemoveListener(HandleStartClicked);
            }

            if (randomNameButton != null)
            {
                randomNameButton.onClick.RemoveListener(HandleRandomNameClicked);
            }
        }

        public void RefreshVisibility()
        {
            if (ShouldShow())
            {
                Show();
            }
            else
            {
                Hide();
            }
        }

        public void Show()
        {
            if (root != null)
            {
                root.SetActive(true);
            }

            SetError(string.Empty);
            // Each time the modal is shown, a new suggested name is drawn for the placeholder.
            RefreshPlaceholderName();
            FocusCafeNameInput();
        }

        public void Hide()
        {
            if (root != null)
            {
                root.SetActive(false);
            }
        }

        private void HandleStartClicked()
        {
            // Filtering first strips characters that got in without passing the per-character
            // check, then surrounding whitespace is trimmed before validation.
            string cafeName = GetFilteredCafeName().Trim();
            if (!CafeNameValidator.IsValid(cafeName, out string error))
            {
                SetError(error);
                FocusCafeNameInput();
                return;
            }

            // The name is valid but there is no game root to start with; this error keeps its key
            // so it is re-localized after a language change.
            if (!InternetCafeGameRoot.HasInstance)
            {
                SetError(Loc.Get("newgame.error.runtime_not_ready"), "newgame.error.runtime_not_ready");
                FocusCafeNameInput();
                return;
            }

            RuntimeActionResult result = InternetCafeGameRoot.Instance.StartNewGameWithCafeName(cafeName);
            if (result.Failed)
            {
                // An empty failure message falls back to a generic localized error; a non-empty
                // message is shown as given and has no key.
                if (string.IsNullOrEmpty(result.Message))
                {
                    SetError(Loc.Get("newgame.error.start_failed"), "newgame.error.start_failed");
                }
                else
                {
                    SetError(result.Message);
                }

                FocusCafeNameInput();
                return;
            }

            SetError(string.Empty);
            Hide();

            // After a successful start the modal hides and the whole UI is refreshed.
            if (InternetCafeUiRoot.Instance != null)
            {
                InternetCafeUiRoot.Instance.RefreshAll();
            }
        }

        private void HandleRandomNameClicked()
        {
            if (cafeNameInput == null || RandomCafeNameKeys.Length == 0)
            {
                return;
            }

            // Setting text raises onValueChanged, so the suggestion also passes through
            // FilterCafeNameInput and the error is cleared there as well.
            cafeNameInput.text = GetRandomCafeName();
            SetError(string.Empty);
            FocusCafeNameInput();
        }

        private void HandleNameChanged(string _)
        {
            FilterCafeNameInput();
            SetError(string.Empty);
        }

        private void HandleNameSubmitted(string _)
        {
            // Ignores submits while the modal is hidden.
            if (root != null && !root.activeInHierarchy)
            {
                return;
            }

            HandleStartClicked();

            // On success the root has been hidden and this is skipped; on failure, focus is
            // requested again one frame later, after the field has finished handling the current
            // submit.
            if (isActiveAndEnabled && (root == null || root.activeInHierarchy))
            {
                StartCoroutine(FocusCafeNameInputNextFrame());
            }
        }

        private IEnumerator FocusCafeNameInputNextFrame()
        {
            yield return null;
            FocusCafeNameInput();
        }

        private void FocusCafeNameInput()
        {
            // Focus is only requested while the field is active in the hierarchy.
            if (cafeNameInput != null && cafeNameInput.gameObject.activeInHierarchy)
            {
                cafeNameInput.ActivateInputField();
                cafeNameInput.Select();
            }
        }

        private bool ShouldShow()
        {
            // Without a game root instance the modal stays hidden.
            return InternetCafeGameRoot.HasInstance && InternetCafeGameRoot.Instance.IsWaitingForCafeName;
        }

        private string GetFilteredCafeName()
        {
            if (cafeNameInput == null)
            {
                return string.Empty;
            }

            FilterCafeNameInput();
            return cafeNameInput.text ?? string.Empty;
        }

        private void FilterCafeNameInput()
        {
            if (cafeNameInput == null)
            {
                return;
            }

            string currentText = cafeNameInput.text ?? string.Empty;
            string filteredText = CafeNameValidator.FilterAllowedCharacters(currentText);
            // Unchanged text returns early, so the field is not rewritten on every keystroke.
            if (currentText == filteredText)
            {
                return;
            }

            // Writing without notify keeps HandleNameChanged from running again. The caret is then
            // clamped, so a caret at 12 moves to 10 when two characters are removed from a
            // 12-character name.
            cafeNameInput.SetTextWithoutNotify(filteredText);
            cafeNameInput.caretPosition = Mathf.Min(cafeNameInput.caretPosition, filteredText.Length);
        }

        private static char ValidateCafeNameInput(string text, int charIndex, char addedChar)
        {
            // Returning '\0' makes the TMP input field drop the typed character.
            return CafeNameValidator.IsAllowedCharacter(addedChar) ? addedChar : '\0';
        }

        private void RefreshPlaceholderName()
        {
            if (cafeNameInput == null)
            {
                return;
            }

            // The placeholder is updated only when it is a TMP_Text.
            TMP_Text placeholder = cafeNameInput.placeholder as TMP_Text;
            if (placeholder != null)
            {
                placeholder.text = GetRandomCafeName();
            }
        }

        private static string GetRandomCafeName()
        {
            if (RandomCafeNameKeys.Length == 0)
            {
                return RuntimeDefaults.StartingCafeName;
            }

            // Random.Range with int bounds excludes the upper bound, so the index runs from 0 to
            // Length - 1.
            return Loc.Get(RandomCafeNameKeys[UnityEngine.Random.Range(0, RandomCafeNameKeys.Length)]);
        }

        private void BindLanguageChangedEvent()
        {
            // Skips binding when the view is inactive, already subscribed, or the game root does
            // not exist yet.
            if (
                !isActiveAndEnabled
                || languageChangedSubscription != null
                || !InternetCafeGameRoot.HasInstance
            )
            {
                return;
            }

            languageChangedSubscription = InternetCafeGameRoot.Instance.ApplicationEvents.Subscribe<LanguageChanged>(_ => RefreshLocalizedContent());
        }

        private void ClearLanguageChangedEvent()
        {
            languageChangedSubscription?.Dispose();
            languageChangedSubscription = null;
        }

        private void RefreshLocalizedContent()
        {
            RefreshPlaceholderName();

            // An error with a key is read again in the new language. Otherwise, if an error is on
            // screen and the current name still fails validation, the validator is asked again for
            // its message. A visible error without a key for a name that now passes, such as a
            // runtime failure message, is left as it was.
            if (!string.IsNullOrEmpty(currentErrorLocalizationKey))
            {
                SetError(Loc.Get(currentErrorLocalizationKey), currentErrorLocalizationKey);
            }
            else if (
                errorText != null
                && errorText.gameObject.activeSelf
                && !CafeNameValidator.IsValid(GetFilteredCafeName().Trim(), out string error)
            )
            {
                SetError(error);
            }
        }

        private void SetError(string message, string localizationKey = null)
        {
            // Every call overwrites the key, so a message passed without a key drops any earlier
            // one.
            currentErrorLocalizationKey = localizationKey;
            string safeMessage = message ?? string.Empty;
            bool hasError = !string.IsNullOrEmpty(safeMessage);

            if (errorText != null)
            {
                errorText.text = safeMessage;
                errorText.raycastTarget = false;
                errorText.gameObject.SetActive(hasError);
            }

            // The root's RectTransform is resized, or this object's when no root is set: 480
            // without an error and 500 with one.
            RectTransform panel = root != null ? root.transform as RectTransform : transform as RectTransform;
            if (panel != null)
            {
                panel.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, hasError ? PanelHeightWithError : PanelHeightWithoutError);
            }
        }
    }
}
