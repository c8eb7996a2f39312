// Stand-in for the Unity engine: meshes (not Unity itself; see README).
namespace UnityEngine
{
    /// <summary>Geometry that is kept but never drawn.</summary>
    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; }
    }
}
