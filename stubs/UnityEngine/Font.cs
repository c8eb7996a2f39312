// Stand-in for the Unity engine: fonts (not Unity itself; see README).
namespace UnityEngine
{
    /// <summary>A font known by name; the stand-in rasterizes nothing.</summary>
    public class Font : Object
    {
        public Font()
        {
        }

        public Font(string name)
        {
            this.name = name;
        }
    }
}
