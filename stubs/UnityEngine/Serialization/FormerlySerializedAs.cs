// Stand-in for the Unity engine: renamed serialized fields (not Unity itself; see README).
using System;

namespace UnityEngine.Serialization
{
    /// An older name of a serialized field; Resources.Load accepts it as a key too.
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true, Inherited = false)]
    public class FormerlySerializedAsAttribute : Attribute
    {
        public FormerlySerializedAsAttribute(string oldName)
        {
            this.oldName = oldName;
        }

        public string oldName { get; }
    }
}
