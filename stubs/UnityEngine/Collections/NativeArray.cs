// Stand-in for Unity's native collections: NativeArray over managed memory (not Unity itself; see README).
using System;
using System.Runtime.InteropServices;

namespace Unity.Collections
{
    internal delegate Span<byte> NativeMemorySource();

    /// <summary>
    /// A view of another object's memory seen as T, as Texture2D.GetPixelData hands out: writes
    /// go straight into the owner's storage.
    /// </summary>
    public struct NativeArray<T> where T : struct
    {
        private readonly NativeMemorySource memory;

        internal NativeArray(NativeMemorySource memory)
        {
            this.memory = memory;
        }

        public void CopyFrom(T[] array)
        {
            Span<T> target = MemoryMarshal.Cast<byte, T>(memory());
            if (array == null || array.Length != target.Length)
            {
                throw new ArgumentException("CopyFrom needs an array of the same length (" + target.Length + ").", nameof(array));
            }

            array.AsSpan().CopyTo(target);
        }
    }
}
