// Stand-in for the Unity engine: integer vectors (not Unity itself; see README).
namespace UnityEngine
{
    public struct Vector2Int
    {
        public int x;
        public int y;

        public Vector2Int(int x, int y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2Int zero => new Vector2Int(0, 0);

        public override string ToString() => "(" + x + ", " + y + ")";
    }
}
