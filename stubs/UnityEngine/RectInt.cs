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

        public int xMin => x;
        public int yMin => y;
        public int xMax => x + width;
        public int yMax => y + height;

        public override string ToString() => "(x:" + x + ", y:" + y + ", width:" + width + ", height:" + height + ")";
    }
}
