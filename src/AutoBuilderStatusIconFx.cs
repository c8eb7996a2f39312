using UnityEngine;
using UnityEngine.Sprites;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    // The Auto Builder status icon: a hologram shader drawn over the icon sprite
    // and tinted per look. The surface is the sprite's own alpha - no flat card
    // around the glyph.
    public sealed class AutoBuilderStatusIconFx : MonoBehaviour
    {
        /// <summary>
        /// Cast to float for _Mode, so the order is part of the shader contract: None 0, Saving 1,
        /// Installing 2.
        /// </summary>
        public enum Look
        {
            None,
            Saving,
            Installing
        }

        [SerializeField, Tooltip("The status tile icon the effect is drawn on (only this Image gets the material).")]
        private Image icon;

        [SerializeField, Tooltip("Material asset with the Auto Builder Icon Fx shader; a private copy is made at runtime.")]
        private Material effectMaterial;

        /// <summary>
        /// Divisor in Update; the minimum keeps it above zero.
        /// </summary>
        [SerializeField, Min(0.02f), Tooltip("Seconds per step of the installing shine (unscaled time); the shine moves two art pixels a step.")]
        private float installStepSeconds = 0.05f;

        private static readonly int ModeId = Shader.PropertyToID("_Mode");
        private static readonly int FillId = Shader.PropertyToID("_Fill");
        private static readonly int StepId = Shader.PropertyToID("_Step");
        private static readonly int SpriteRectId = Shader.PropertyToID("_SpriteRect");
        private static readonly int GridId = Shader.PropertyToID("_Grid");

        private Material instance;
        private Look look;
        private float shownFill = -1f;
        private int shownStep = int.MinValue;

        public Look Current { get { return look; } }

        private void Awake()
        {
            // Without both references instance stays null, so Apply and SetFill do nothing.
            if (icon == null || effectMaterial == null)
            {
                enabled = false;
                return;
            }
            // A private copy per icon; the material asset itself stays untouched.
            instance = new Material(effectMaterial) { name = effectMaterial.name + " (instance)" };
            instance.SetFloat(ModeId, 0f);
            icon.material = instance;
            // Nothing animates until Apply enables the component.
            enabled = false;
        }

        private void OnDestroy()
        {
            if (instance != null)
            {
                // A material made at runtime is not freed with the GameObject and must be
                // destroyed here.
                Destroy(instance);
            }
        }

        // Applies the look and positions the shader on the sprite's atlas rect, so
        // the overlay covers exactly the drawn pixels.
        public void Apply(Look newLook, Sprite sprite)
        {
            if (instance == null)
            {
                return;
            }
            // A null sprite keeps the previous rect; Grid is the sprite's size in pixels.
            if (sprite != null)
            {
                Rect rect = sprite.rect;
                Vector4 uv = DataUtility.GetOuterUV(sprite);
                instance.SetVector(SpriteRectId, uv);
                instance.SetVector(GridId, new Vector4(rect.width, rect.height, 0f, 0f));
            }
            if (look != newLook)
            {
                look = newLook;
                instance.SetFloat(ModeId, (float)newLook);
                // A new look restarts the sweep.
                shownFill = -1f;
                shownStep = int.MinValue;
            }
            // Update, and so the shine, runs only while Installing.
            enabled = look == Look.Installing;
        }

        // The saving sweep follows the pending-save share.
        public void SetFill(float share)
        {
            if (instance == null || look != Look.Saving)
            {
                return;
            }
            share = Mathf.Clamp01(share);
            // Changes under 0.002 are skipped: 0.500 to 0.501 writes nothing.
            if (Mathf.Abs(share - shownFill) < 0.002f)
            {
                return;
            }
            shownFill = share;
            instance.SetFloat(FillId, share);
        }

        private void OnDisable()
        {
            // Reset so the first Update after re-enabling writes the step at once.
            shownStep = int.MinValue;
        }

        private void Update()
        {
            // The shine marches in discrete steps; writing only on a new step
            // dirties nothing between.
            int step = Mathf.FloorToInt(Time.unscaledTime / installStepSeconds);
            if (step != shownStep)
            {
                shownStep = step;
                // The step is wrapped into 0..3799 before it is sent as a float; at 0.05 s a step
                // it returns to 0 every 190 s.
                instance.SetFloat(StepId, step % 3800);
            }
        }
    }
}
