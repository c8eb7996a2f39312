// Stand-in for the Unity engine: sprites (not Unity itself; see README).
namespace UnityEngine
{
    public enum SpriteMeshType
    {
        FullRect = 0
    }

    /// <summary>A region of a texture with a pivot, kept as created; no mesh is built.</summary>
    public sealed class Sprite : Object
    {
        private Sprite()
        {
        }

        public Texture2D texture { get; private set; }

        /// <summary>The region of the texture, in pixels.</summary>
        public Rect rect { get; private set; }

        /// <summary>The pivot in pixels from the rect's bottom-left corner.</summary>
        public Vector2 pivot { get; private set; }

        public float pixelsPerUnit { get; private set; }

        /// <summary>Local bounds in world units, around the pivot (zero depth).</summary>
        public Bounds bounds
        {
            get
            {
                Rect r = rect;
                var center = new Vector3((r.width * 0.5f - pivot.x) / pixelsPerUnit, (r.height * 0.5f - pivot.y) / pixelsPerUnit, 0f);
                var size = new Vector3(r.width / pixelsPerUnit, r.height / pixelsPerUnit, 0f);
                return new Bounds(center, size);
            }
        }

        /// <param name="pivot">Normalized: (0.5, 0.5) is the centre of the rect.</param>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            return Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.FullRect, default(Vector4));
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType)
        {
            return Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, default(Vector4));
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null)
            {
                Debug.LogError("Sprite.Create: texture is null.");
                return null;
            }

            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit > 0f ? pixelsPerUnit : 100f
            };
        }
    }
}
