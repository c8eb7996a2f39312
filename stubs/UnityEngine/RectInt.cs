// Stand-in for the Unity engine: integer rectangles (not Unity itself; see README).
namespace UnityEngine
{
    public struct RectInt
    {
        public int x;
        public int y;
        public int width;
        public int height;

        public RectInt(int xMin, int yMin, int width, int height)
        {
            x = xMin;
            y = yMin;
            this.width = width;
            this.height = height;
        }

        public int yMax => y + height;

        // Inside when on the min edges, outside on the max edges; a negative size counts from the other end.
        public bool Contains(Vector2Int position)
        {
            return position.x >= System.Math.Min(x, x + width) && position.x < System.Math.Max(x, x + width)
                && position.y >= System.Math.Min(y, y + height) && position.y < System.Math.Max(y, y + height);
        }

        public override string ToString() => "(x:" + x + ", y:" + y + ", width:" + width + ", height:" + height + ")";
    }
}
