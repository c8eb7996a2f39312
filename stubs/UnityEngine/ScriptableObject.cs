// Stand-in for the Unity engine: scriptable objects (not Unity itself; see README).
using System;

namespace UnityEngine
{
    /// A data asset. CreateInstance calls its Awake and OnEnable; Destroy its OnDisable and
    /// OnDestroy.
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)CreateInstance(typeof(T));
        }

        public static ScriptableObject CreateInstance(Type type)
        {
            var instance = (ScriptableObject)Activator.CreateInstance(type, true);
            Serializer.InitializeDefaults(instance);
            Engine.StartScriptableObject(instance);
            return instance;
        }
    }
}
