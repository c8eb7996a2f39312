// Stand-in for the Unity engine: textures (not Unity itself; see README).
namespace UnityEngine
{
    public class Texture : Object { }
    public class Texture2D : Texture { }
    public class RenderTexture : Texture { }
}
