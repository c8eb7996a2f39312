// Stand-in for the Unity engine: sprites (not Unity itself; see README).
namespace UnityEngine
{
    public sealed class Sprite : Object { }
}
