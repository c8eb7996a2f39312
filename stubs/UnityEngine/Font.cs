// Stand-in for the Unity engine: fonts (not Unity itself; see README).
namespace UnityEngine
{
    public class Font : Object { }
}
