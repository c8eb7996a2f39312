/*
 * Shows one cafe log entry's body text, optionally typing it in, and manages a tooltip trigger on
 * the same object. SetBodyText first reformats the text: when the part before the first "-->",
 * with tags stripped and trimmed, is exactly SYS, WARN or TECH in any case, the separator and the
 * rest are wrapped in a white color tag and the decorative image is shown. The text is written in
 * full before any animation starts. A coroutine then hides and reveals characters over unscaled
 * time and raises BodyTypewriterCompleted when it finishes on its own. Disabling or destroying
 * ends a running reveal on the full target text without raising the event.
 */
using System;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    public sealed class CafeLogTextItemView : MonoBehaviour
    {
        private const string Separator = "-->";
        private const string WhiteBodyOpenTag = "<color=#FFFFFF>";
        private const string WhiteBodyCloseTag = "</color>";

        [SerializeField]
        [Tooltip("TextMeshPro body label for this cafe log entry.")]
        private TMP_Text CafeLogBodyTXT;

        [SerializeField]
        [Tooltip("Optional decorative image shown for SYS/WARN/TECH category log messages.")]
        private Image systemMessageImage;

        private Coroutine bodyTypewriterRoutine;
        /// <summary>
        /// Holds the formatted text most recently set. ApplyBodyTextFinal writes it to finish a
        /// completed or interrupted reveal.
        /// </summary>
        private string bodyTextTarget = string.Empty;

        public bool IsBodyTypewriterRunning
        {
            get { return bodyTypewriterRoutine != null; }
        }

        /// <summary>
        /// Raised after a reveal finishes on its own, including when there are no characters to
        /// reveal. It is not raised when the reveal is stopped early or the label is destroyed
        /// mid-reveal.
        /// </summary>
        public event Action<CafeLogTextItemView> BodyTypewriterCompleted;

        private void OnDisable()
        {
            StopBodyTypewriter(true);
        }

        private void OnDestroy()
        {
            StopBodyTypewriter(true);
        }

        /// <summary>
        /// The old reveal is stopped without applying its target, because the new text overwrites
        /// the label at once. The label is therefore correct even when no animation runs.
        /// </summary>
        public void SetBodyText(string richText, bool animate = false, float charactersPerSecond = 36f)
        {
            string formattedText = FormatSystemMessageBody(richText ?? string.Empty, out bool isSystemMessage);
            SetSystemMessageImageVisible(isSystemMessage);

            StopBodyTypewriter(false);
            bodyTextTarget = formattedText;

            if (CafeLogBodyTXT != null)
            {
                CafeLogBodyTXT.richText = true;
                CafeLogBodyTXT.text = formattedText;
                CafeLogBodyTXT.maxVisibleCharacters = int.MaxValue;
            }

            if (!CanAnimateBodyText(formattedText, animate, charactersPerSecond))
            {
                return;
            }

            bodyTypewriterRoutine = StartCoroutine(PlayBodyTypewriter(formattedText, charactersPerSecond));
        }

        /// <summary>
        /// When both title and body are null or whitespace, any existing trigger is cleared and
        /// none is added. Otherwise a trigger is added on demand.
        /// </summary>
        public void SetTooltipContent(string title, string body)
        {
            TooltipTriggerView tooltipTrigger = GetComponent<TooltipTriggerView>();
            if (string.IsNullOrWhiteSpace(title) && string.IsNullOrWhiteSpace(body))
            {
                if (tooltipTrigger != null)
                {
                    tooltipTrigger.SetTooltipContent(string.Empty, string.Empty);
                }

                return;
            }

            if (tooltipTrigger == null)
            {
                tooltipTrigger = gameObject.AddComponent<TooltipTriggerView>();
            }

            tooltipTrigger.SetTooltipContent(title, body);
        }

        /// <summary>
        /// Works like the title reveal: with 36 characters per second and 1/60 s frames, 0.6
        /// characters accrue per frame, so visible counts run 1, 2, 2, 3.
        /// </summary>
        private IEnumerator PlayBodyTypewriter(string formattedText, float charactersPerSecond)
        {
            TMP_Text bodyText = CafeLogBodyTXT;
            if (bodyText == null)
            {
                bodyTypewriterRoutine = null;
                yield break;
            }

            bodyText.text = formattedText ?? string.Empty;
            bodyText.maxVisibleCharacters = 0;
            bodyText.ForceMeshUpdate(false, false);

            int characterCount = bodyText.textInfo != null
                ? bodyText.textInfo.characterCount
                : bodyText.text.Length;

            if (characterCount <= 0)
            {
                ApplyBodyTextFinal();
                bodyTypewriterRoutine = null;
                BodyTypewriterCompleted?.Invoke(this);
                yield break;
            }

            float safeCharactersPerSecond = Mathf.Max(1f, charactersPerSecond);
            float revealedCharacters = 0f;
            int visibleCharacters = 0;

            while (visibleCharacters < characterCount)
            {
                if (bodyText == null)
                {
                    bodyTypewriterRoutine = null;
                    yield break;
                }

                revealedCharacters += Time.unscaledDeltaTime * safeCharactersPerSecond;
                int nextVisibleCharacters = Mathf.Clamp(
                    Mathf.CeilToInt(revealedCharacters),
                    1,
                    characterCount);

                if (nextVisibleCharacters != visibleCharacters)
                {
                    visibleCharacters = nextVisibleCharacters;
                    bodyText.maxVisibleCharacters = visibleCharacters;
                }

                yield return null;
            }

            ApplyBodyTextFinal();
            bodyTypewriterRoutine = null;
            BodyTypewriterCompleted?.Invoke(this);
        }

        private bool CanAnimateBodyText(string formattedText, bool animate, float charactersPerSecond)
        {
            return animate
                   && !string.IsNullOrEmpty(formattedText)
                   && charactersPerSecond > 0f
                   && isActiveAndEnabled
                   && gameObject.activeInHierarchy
                   && CafeLogBodyTXT != null
                   && CafeLogBodyTXT.isActiveAndEnabled
                   && CafeLogBodyTXT.gameObject.activeInHierarchy;
        }

        private void StopBodyTypewriter(bool applyTargetText)
        {
            if (bodyTypewriterRoutine == null)
            {
                return;
            }

            StopCoroutine(bodyTypewriterRoutine);
            bodyTypewriterRoutine = null;

            if (applyTargetText)
            {
                ApplyBodyTextFinal();
            }
        }

        private void ApplyBodyTextFinal()
        {
            if (CafeLogBodyTXT == null)
            {
                return;
            }

            CafeLogBodyTXT.richText = true;
            CafeLogBodyTXT.text = bodyTextTarget;
            CafeLogBodyTXT.maxVisibleCharacters = int.MaxValue;
        }

        private void SetSystemMessageImageVisible(bool visible)
        {
            if (systemMessageImage == null)
            {
                return;
            }

            // Raycasts are forced off on every call, so the image never catches pointer events.
            systemMessageImage.raycastTarget = false;
            systemMessageImage.enabled = visible;
        }

        /// <summary>
        /// Example: "&lt;b&gt;SYS&lt;/b&gt;--&gt;Boot" has the prefix "&lt;b&gt;SYS&lt;/b&gt;",
        /// which strips to "SYS", and the result is
        /// "&lt;b&gt;SYS&lt;/b&gt;&lt;color=#FFFFFF&gt;--&gt;Boot&lt;/color&gt;". The suffix keeps
        /// the separator. A suffix that already starts with a white tag is returned unchanged, but
        /// it still counts as a system message.
        /// </summary>
        private static string FormatSystemMessageBody(string richText, out bool isSystemMessage)
        {
            isSystemMessage = false;

            if (string.IsNullOrEmpty(richText))
            {
                return string.Empty;
            }

            int separatorIndex = richText.IndexOf(Separator, StringComparison.Ordinal);
            if (separatorIndex < 0)
            {
                return richText;
            }

            string prefix = richText.Substring(0, separatorIndex);
            if (!IsKnownSystemPrefix(prefix))
            {
                return richText;
            }

            isSystemMessage = true;

            string suffix = richText.Substring(separatorIndex);
            if (string.IsNullOrEmpty(suffix) || StartsWithWhiteColorTag(suffix))
            {
                return richText;
            }

            return prefix + WhiteBodyOpenTag + suffix + WhiteBodyCloseTag;
        }

        private static bool IsKnownSystemPrefix(string richTextPrefix)
        {
            // The whole stripped prefix must equal a category: " sys " matches, while "SYS1" or
            // "[SYS]" do not.
            string plainPrefix = StripRichTextTags(richTextPrefix);
            return ContainsCategory(plainPrefix, "SYS")
                   || ContainsCategory(plainPrefix, "WARN")
                   || ContainsCategory(plainPrefix, "TECH");
        }

        private static bool ContainsCategory(string plainPrefix, string category)
        {
            return string.Equals(plainPrefix.Trim(), category, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Drops everything from a '&lt;' to the next '&gt;'. A stray '&gt;' is dropped too, and an
        /// unclosed '&lt;' drops the rest of the string.
        /// </summary>
        private static string StripRichTextTags(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            var builder = new System.Text.StringBuilder(value.Length);
            bool insideTag = false;

            for (int i = 0; i < value.Length; i++)
            {
                char character = value[i];
                if (character == '<')
                {
                    insideTag = true;
                    continue;
                }

                if (character == '>')
                {
                    insideTag = false;
                    continue;
                }

                if (!insideTag)
                {
                    builder.Append(character);
                }
            }

            return builder.ToString();
        }

        private static string GetLeadingWhitespace(string value, out string remainder)
        {
            int index = 0;
            while (index < value.Length && char.IsWhiteSpace(value[index]))
            {
                index++;
            }

            remainder = value.Substring(index);
            return index > 0 ? value.Substring(0, index) : string.Empty;
        }

        /// <summary>
        /// Accepts either the hex or the named white opening tag, in any case.
        /// </summary>
        private static bool StartsWithWhiteColorTag(string value)
        {
            return value.StartsWith(WhiteBodyOpenTag, StringComparison.OrdinalIgnoreCase)
                   || value.StartsWith("<color=white>", StringComparison.OrdinalIgnoreCase);
        }
    }
}
