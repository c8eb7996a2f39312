// Stand-in for the Unity engine: the object model (not Unity itself; see README).
namespace UnityEngine
{
    public class Object { }
    public class Component : Object { }
    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }
    public class ScriptableObject : Object { }
    public sealed class GameObject : Object { }
    public class Transform : Component { }
    public class RectTransform : Transform { }
}
