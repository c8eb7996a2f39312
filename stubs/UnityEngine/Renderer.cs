// Stand-in for the Unity engine: renderers, drawing nothing (not Unity itself; see README).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum SpriteDrawMode
    {
        Simple = 0,
        Tiled = 2
    }

    public enum SpriteTileMode
    {
        Continuous = 0
    }

    /// <summary>Per-renderer shader values; the stand-in keeps them and draws nothing.</summary>
    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> Values = new Dictionary<int, object>();
    }

    /// <summary>Holds draw settings. As in Unity it is a Component with its own enabled flag.</summary>
    public class Renderer : Component
    {
        private MaterialPropertyBlock propertyBlock;

        public bool enabled { get; set; } = true;

        public Material sharedMaterial { get; set; }

        public int sortingLayerID { get; set; }

        public int sortingOrder { get; set; }

        /// <summary>
        /// Nothing is culled in the stand-in: a renderer counts as seen while it is enabled and
        /// its object is active.
        /// </summary>
        public bool isVisible
        {
            get { return enabled && gameObject.activeInHierarchy; }
        }

        /// <summary>World-space bounds; a renderer with nothing to draw has none at its position.</summary>
        public virtual Bounds bounds
        {
            get { return new Bounds(transform.position, Vector3.zero); }
        }

        public bool HasPropertyBlock()
        {
            return propertyBlock != null && propertyBlock.Values.Count > 0;
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.Values.Clear();
            if (propertyBlock != null)
            {
                foreach (KeyValuePair<int, object> pair in propertyBlock.Values)
                {
                    properties.Values[pair.Key] = pair.Value;
                }
            }
        }

        /// <summary>Copies the block's values; null clears them.</summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null)
            {
                propertyBlock = null;
                return;
            }

            propertyBlock = new MaterialPropertyBlock();
            foreach (KeyValuePair<int, object> pair in properties.Values)
            {
                propertyBlock.Values[pair.Key] = pair.Value;
            }
        }

        /// <summary>World bounds of a local box, through the transform (all eight corners).</summary>
        protected Bounds LocalToWorldBounds(Vector3 localCenter, Vector3 localSize)
        {
            Vector3 extents = localSize * 0.5f;
            Vector3 min = Vector3.zero;
            Vector3 max = Vector3.zero;
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3(
                    localCenter.x + ((i & 1) == 0 ? -extents.x : extents.x),
                    localCenter.y + ((i & 2) == 0 ? -extents.y : extents.y),
                    localCenter.z + ((i & 4) == 0 ? -extents.z : extents.z));
                Vector3 world = transform.TransformPoint(corner);
                min = i == 0 ? world : Vector3.Min(min, world);
                max = i == 0 ? world : Vector3.Max(max, world);
            }

            return new Bounds((min + max) * 0.5f, max - min);
        }
    }

    /// <summary>Holds a sprite and how it would be drawn.</summary>
    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }

        public Color color { get; set; } = Color.white;

        public bool flipX { get; set; }

        public bool flipY { get; set; }

        public SpriteDrawMode drawMode { get; set; }

        public SpriteTileMode tileMode { get; set; }

        /// <summary>Drawn size in local units for the tiled mode.</summary>
        public Vector2 size { get; set; } = Vector2.one;

        public override Bounds bounds
        {
            get
            {
                Sprite current = sprite;
                if (current == null)
                {
                    return base.bounds;
                }

                Vector3 center;
                Vector3 extent;
                if (drawMode == SpriteDrawMode.Simple)
                {
                    Bounds local = current.bounds;
                    center = local.center;
                    extent = local.size;
                }
                else
                {
                    // A tiled sprite covers 'size' around the same pivot.
                    Rect r = current.rect;
                    float pivotX = r.width > 0f ? current.pivot.x / r.width : 0.5f;
                    float pivotY = r.height > 0f ? current.pivot.y / r.height : 0.5f;
                    center = new Vector3((0.5f - pivotX) * size.x, (0.5f - pivotY) * size.y, 0f);
                    extent = new Vector3(size.x, size.y, 0f);
                }

                if (flipX)
                {
                    center.x = -center.x;
                }

                if (flipY)
                {
                    center.y = -center.y;
                }

                return LocalToWorldBounds(center, extent);
            }
        }
    }
}
