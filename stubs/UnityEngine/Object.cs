// Stand-in for the Unity engine: the base object, Instantiate, Destroy and Find (not Unity itself; see README).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61,
    }

    public enum FindObjectsInactive
    {
        Exclude = 0,
        Include = 1,
    }

    public enum FindObjectsSortMode
    {
        None = 0,
    }

    /// Base of every engine object. A destroyed object compares equal to null (==, != and the
    /// bool conversion), as in Unity; the C# reference itself stays valid.
    public class Object
    {
        [NonSerialized] internal int instanceId;
        [NonSerialized] internal bool isDestroyed;
        [NonSerialized] private string objectName = "";
        [NonSerialized] private HideFlags flags;

        public Object()
        {
            Engine.Register(this);
        }

        public string name
        {
            get => GetNameCore();
            set => SetNameCore(value);
        }

        public HideFlags hideFlags
        {
            get => flags;
            set => flags = value;
        }

        // Components take their name from their GameObject.
        internal virtual string GetNameCore() => objectName;

        internal virtual void SetNameCore(string value)
        {
            objectName = value ?? "";
        }

        public int GetInstanceID() => instanceId;

        // A registered copy with every field of this object (Instantiate of an asset).
        internal Object CopyAllFields()
        {
            var copy = (Object)MemberwiseClone();
            copy.isDestroyed = false;
            Engine.Register(copy);
            return copy;
        }

        public override int GetHashCode() => instanceId;

        public override bool Equals(object other)
        {
            if (other is Object otherObject)
            {
                return CompareBaseObjects(this, otherObject);
            }
            // A destroyed object equals null; any other non-engine value is never equal.
            return other == null && isDestroyed;
        }

        public override string ToString()
        {
            return isDestroyed ? "null" : name + " (" + GetType().FullName + ")";
        }

        private static bool CompareBaseObjects(Object lhs, Object rhs)
        {
            bool lhsNull = ReferenceEquals(lhs, null) || lhs.isDestroyed;
            bool rhsNull = ReferenceEquals(rhs, null) || rhs.isDestroyed;
            if (lhsNull || rhsNull)
            {
                return lhsNull && rhsNull;
            }
            return ReferenceEquals(lhs, rhs);
        }

        public static bool operator ==(Object x, Object y) => CompareBaseObjects(x, y);

        public static bool operator !=(Object x, Object y) => !CompareBaseObjects(x, y);

        public static implicit operator bool(Object exists) => !ReferenceEquals(exists, null) && !exists.isDestroyed;

        // Instantiate: a GameObject (or a component's GameObject) is cloned with its whole tree;
        // any other object is copied field by field (see Cloner).
        public static Object Instantiate(Object original)
        {
            return Cloner.Instantiate(original, null, true);
        }

        public static Object Instantiate(Object original, Transform parent)
        {
            return Cloner.Instantiate(original, parent, false);
        }

        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace)
        {
            return Cloner.Instantiate(original, parent, instantiateInWorldSpace);
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Cloner.Instantiate(original, null, true);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)Cloner.Instantiate(original, parent, false);
        }

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            return (T)Cloner.Instantiate(original, parent, instantiateInWorldSpace);
        }

        /// Destroys the object at the end of the current frame (or after t seconds of game time).
        public static void Destroy(Object obj)
        {
            Engine.ScheduleDestroy(obj, 0f);
        }

        public static void Destroy(Object obj, float t)
        {
            Engine.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            Engine.DestroyNow(obj);
        }

        /// There is one scene and it is never unloaded, so this only keeps the object as it is.
        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static T FindFirstObjectByType<T>() where T : Object
        {
            return FindFirstObjectByType<T>(FindObjectsInactive.Exclude);
        }

        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            List<T> found = Engine.FindSceneObjects<T>(findObjectsInactive == FindObjectsInactive.Include);
            return found.Count > 0 ? found[0] : null;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return Engine.FindSceneObjects<T>(false).ToArray();
        }

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            return Engine.FindSceneObjects<T>(findObjectsInactive == FindObjectsInactive.Include).ToArray();
        }
    }
}
