using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// Gives a licence game's overlay label a hard drop shadow, one step right and down, so it
    /// reads over any frame. The shadow lives on the label and follows it when it is enabled.
    /// </summary>
    public static class LicenceTextShadow
    {
        public static Shadow Attach(TMP_Text label, Color color, float distance = 1f)
        {
            if (label == null)
            {
                return null;
            }

            Shadow shadow = label.GetComponent<Shadow>();
            if (shadow == null)
            {
                shadow = label.gameObject.AddComponent<Shadow>();
            }

            shadow.effectColor = color;
            shadow.effectDistance = new Vector2(distance, -distance);
            return shadow;
        }
    }
}
