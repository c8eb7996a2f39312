using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// One scrolling-list row of the achievement browser: the name, description and unlocked/locked
    /// status, plus an optional icon, filled through <see cref="Render"/>.
    /// <para>
    /// Locked rows show the catalog name and description too and are distinguished by colour. Only a
    /// locked <i>secret</i> row is masked, with its generic text, so its name and description do not
    /// leak the condition.
    /// </para>
    /// </summary>
    public sealed class AchievementRowView : MonoBehaviour
    {
        /// <summary>
        /// Shown for a locked secret achievement instead of its catalog name and description.
        /// </summary>
        public const string SecretNameKey = "achievements.window.secret.name";
        public const string SecretDescriptionKey = "achievements.window.secret.description";

        [SerializeField]
        [Tooltip("Achievement name.")]
        TMP_Text nameText;

        [SerializeField]
        [Tooltip("What the player has to do. Shown for locked achievements too, except locked secret ones.")]
        TMP_Text descriptionText;

        [SerializeField]
        [Tooltip("Optional status column (\"Unlocked\" / \"Locked\").")]
        TMP_Text statusText;

        [SerializeField]
        [Tooltip("Optional icon. Drawn in full colour when unlocked, tinted with Locked Icon Color when locked.")]
        Image icon;

        // How far locked text is blended toward black.
        const float LockedTextDarken = 0.4f;

        [SerializeField]
        [Tooltip("Text colour of unlocked rows.")]
        Color unlockedTextColor = Color.black;

        [SerializeField]
        [Tooltip("Base text colour of locked rows. The row darkens it so it reads on the white list field.")]
        Color lockedTextColor = new Color(0.5f, 0.5f, 0.5f, 1f);

        [SerializeField]
        [Tooltip("Icon tint of locked rows.")]
        Color lockedIconColor = new Color(1f, 1f, 1f, 0.35f);

        /// <summary>Whether the most recently rendered definition is unlocked.</summary>
        public bool IsUnlocked { get; private set; }

        void Awake()
        {
            BuildSeparator();
        }

        /// <summary>
        /// Adds a grey shadow line and a white light line below the row, once.
        /// </summary>
        void BuildSeparator()
        {
            // A row cloned with Instantiate copies the existing lines and runs Awake again.
            // Checking for the shadow line by name keeps them from being added twice.
            if (transform.Find("SeparatorShadow") != null)
            {
                return;
            }

            AddSeparatorLine("SeparatorShadow", new Color32(128, 128, 128, 255), -3f);
            AddSeparatorLine("SeparatorLight", new Color32(255, 255, 255, 255), -5f);
        }

        void AddSeparatorLine(string lineName, Color32 color, float y)
        {
            var line = new GameObject(lineName, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image))
            {
                layer = gameObject.layer,
            };
            var rect = line.GetComponent<RectTransform>();
            rect.SetParent(transform, false);
            // Stretched along the row's bottom edge, inset 12 px on each side.
            rect.anchorMin = new Vector2(0f, 0f);
            rect.anchorMax = new Vector2(1f, 0f);
            rect.pivot = new Vector2(0.5f, 1f);
            // With a top pivot, a negative y puts the line below the row. The shadow spans 3 to 5
            // px below and the light 5 to 7 px below, so the two 2 px lines touch without a gap.
            rect.anchoredPosition = new Vector2(0f, y);
            rect.sizeDelta = new Vector2(-24f, 2f);

            Graphic graphic = line.GetComponent<Image>();
            graphic.color = color;
            // The lines are decoration and must not catch clicks or scroll meant for the row or
            // the list.
            graphic.raycastTarget = false;
        }

        /// <summary>
        /// Fills the authored elements. A null <paramref name="definition"/> leaves the row unchanged.
        /// </summary>
        public void Render(AchievementDefinition definition, bool isUnlocked)
        {
            // IsUnlocked also keeps its previous value here.
            if (definition == null)
            {
                return;
            }

            IsUnlocked = isUnlocked;
            // Locked text is darkened at render time. With the default grey, 0.5 blended 0.4
            // toward black gives 0.3 per channel, and alpha stays 1.
            Color textColor = isUnlocked
                ? unlockedTextColor
                : Color.Lerp(lockedTextColor, Color.black, LockedTextDarken);

            // Only a secret that has not been earned is masked. Once unlocked it shows the real name and
            // description, coloured like any other unlocked row.
            bool masked = definition.IsSecret && !isUnlocked;

            SetText(nameText, Loc.Get(masked ? SecretNameKey : definition.NameKey), textColor);
            string description = masked
                ? Loc.Get(SecretDescriptionKey)
                : definition.DescriptionArgs != null
                    ? Loc.Format(definition.DescriptionKey, definition.DescriptionArgs())
                    : Loc.Get(definition.DescriptionKey);
            SetText(descriptionText, description, textColor);
            SetText(statusText, Loc.Get(isUnlocked
                ? "achievements.window.status.unlocked"
                : "achievements.window.status.locked"), textColor);

            if (icon != null)
            {
                // Unlocked icons are reset to white so a reused row loses an earlier locked tint.
                icon.color = isUnlocked ? Color.white : lockedIconColor;
            }
        }

        static void SetText(TMP_Text text, string value, Color color)
        {
            // Every text element is optional. Unassigned ones are skipped.
            if (text != null)
            {
                text.text = value;
                text.color = color;
            }
        }
    }
}
