/*
 * Shows one part row of the Build preview: category, component name, numeric quality, a segmented
 * quality bar, and a tooltip carrying the part's trait. Render fills the row from a
 * BuildPartPreviewModel and shows "-" when the model is null, while Clear blanks everything;
 * missing serialized references are skipped.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
        public sealed class BuildPartRowView : MonoBehaviour
        {
                [SerializeField]
                [Tooltip("TextMeshPro label for the part category.")]
                private TMP_Text categoryText;

                [SerializeField]
                [Tooltip("TextMeshPro label for the selected component name.")]
                private TMP_Text componentNameText;

                [SerializeField]
                [Tooltip("Win98 segmented progress bar for part quality.")]
                private Win98ProgressBar qualityProgressBar;

                [SerializeField]
                [Tooltip("Optional TextMeshPro label for the numeric quality value.")]
                private TMP_Text qualityText;

                /// <summary>
                /// Found on the same GameObject, or added at play time by ResolveTooltip.
                /// </summary>
                private TooltipTriggerView tooltipTrigger;

                private void Awake()
                {
                        ResolveTooltip();
                        ConfigureDecorativeRaycasts();
                }

                /// <summary>
                /// Quality01 is scaled to a percentage before normalization; for example, 0.42 is
                /// passed to the classifier as 42.0. The tooltip gets the name and trait only when
                /// the trait text is not blank; otherwise both are emptied.
                /// </summary>
                public void Render(BuildPartPreviewModel part)
                {
                        SetText(categoryText, part != null ? part.CategoryText : "-");
                        SetText(componentNameText, part != null ? part.ComponentNameText : "-");
                        SetText(qualityText, part != null ? part.QualityText : "-");

                        if (qualityProgressBar != null)
                        {
                                qualityProgressBar.SetNormalizedValue(
                                        part != null
                                                ? PcOverallVisualLevelClassifier.NormalizePartProgress(part.Quality01 * 100.0)
                                                : 0f
                                );
                        }

                        // Resolved again here because Render can be called on a row whose Awake
                        // has not run yet.
                        ResolveTooltip();
                        if (tooltipTrigger != null)
                        {
                                bool hasTrait = part != null && !string.IsNullOrWhiteSpace(part.TraitText);
                                tooltipTrigger.SetTooltipContent(hasTrait ? part.ComponentNameText : string.Empty, hasTrait ? part.TraitText : string.Empty);
                        }
                }

                /// <summary>
                /// Uses empty strings rather than "-". It does not resolve the tooltip, so a row
                /// never rendered or awakened leaves the tooltip as it was.
                /// </summary>
                public void Clear()
                {
                        SetText(categoryText, string.Empty);
                        SetText(componentNameText, string.Empty);
                        SetText(qualityText, string.Empty);
                        if (qualityProgressBar != null)
                        {
                                qualityProgressBar.SetNormalizedValue(0f);
                        }

                        if (tooltipTrigger != null)
                        {
                                tooltipTrigger.SetTooltipContent(string.Empty, string.Empty);
                        }
                }

                private void ResolveTooltip()
                {
                        if (tooltipTrigger == null)
                        {
                                tooltipTrigger = GetComponent<TooltipTriggerView>();
                        }

                        // Adds the component only in play mode, so edit-mode calls do not change
                        // the object's components.
                        if (tooltipTrigger == null && Application.isPlaying)
                        {
                                tooltipTrigger = gameObject.AddComponent<TooltipTriggerView>();
                        }
                }

                /// <summary>
                /// Turns off raycasts on all bar graphics, inactive children included, so the bar
                /// does not take pointer hits.
                /// </summary>
                private void ConfigureDecorativeRaycasts()
                {
                        if (qualityProgressBar == null)
                        {
                                return;
                        }

                        Graphic[] graphics = qualityProgressBar.GetComponentsInChildren<Graphic>(true);
                        for (int i = 0; i < graphics.Length; i++)
                        {
                                graphics[i].raycastTarget = false;
                        }
                }

                /// <summary>
                /// Null text is written as an empty string.
                /// </summary>
                private static void SetText(TMP_Text text, string value)
                {
                        if (text != null)
                        {
                                text.text = value ?? string.Empty;
                        }
                }
        }
}
