// Stand-in for the Unity engine: audio, silent (not Unity itself; see README).
namespace UnityEngine
{
    public sealed class AudioClip : Object { }
}
