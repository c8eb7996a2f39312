// Stand-in for the Unity engine: sprite texture coordinates (not Unity itself; see README).
namespace UnityEngine.Sprites
{
    public static class DataUtility
    {
        /// <summary>The sprite's rectangle in its texture as (uMin, vMin, uMax, vMax).</summary>
        public static Vector4 GetOuterUV(Sprite sprite)
        {
            Texture2D texture = sprite != null ? sprite.texture : null;
            if (texture == null || texture.width <= 0 || texture.height <= 0)
            {
                return new Vector4(0f, 0f, 0f, 0f);
            }

            Rect rect = sprite.rect;
            return new Vector4(rect.xMin / texture.width, rect.yMin / texture.height, rect.xMax / texture.width, rect.yMax / texture.height);
        }
    }
}
