// Stand-in for the Unity engine: colours (not Unity itself; see README).
namespace UnityEngine
{
    public struct Color { public float r, g, b, a; }
    public struct Color32 { public byte r, g, b, a; }
}
