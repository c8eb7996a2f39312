// Stand-in for the Unity Input System package: utilities (not the package itself; see README).
namespace UnityEngine.InputSystem.Utilities
{
    /// <summary>A read-only view of an array, as the devices hand out their controls.</summary>
    public struct ReadOnlyArray<TValue>
    {
        private readonly TValue[] array;

        public ReadOnlyArray(TValue[] array)
        {
            this.array = array;
        }

        public int Count
        {
            get { return array != null ? array.Length : 0; }
        }

        public TValue this[int index]
        {
            get { return array[index]; }
        }
    }
}
