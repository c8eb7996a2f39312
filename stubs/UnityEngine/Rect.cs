// Stand-in for the Unity engine: rectangles (not Unity itself; see README).
namespace UnityEngine
{
    public struct Rect { }
}
