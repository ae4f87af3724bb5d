using System;

namespace Belsavan.ComLayer
{
    /// <summary>
    /// Growable byte array.
    /// </summary>
    public class ByteBuffer
    {
        private byte[] _array;

        /// <summary>
        /// Constructs a byte array with the desired length.
        /// </summary>
        /// <param name="initialCapacity"></param>
        public ByteBuffer(int initialCapacity)
        {
            _array = new byte[initialCapacity];
        }

        /// <summary>
        /// Returns the underlying array.
        /// It is not copied.
        /// </summary>
        /// <returns></returns>
        public byte[] GetUnderlyingArray()
        {
            return _array;
        }

        /// <summary>
        /// Enlarges the array by the given size, keeping its data.
        /// </summary>
        /// <param name="size"></param>
        public void GrowBy(int size)
        {
            byte[] grown = new byte[_array.Length + size];
            Buffer.BlockCopy(_array, 0, grown, 0, _array.Length);
            _array = grown;
        }

        /// <summary>
        /// Enlarges the array so that it holds at least the given capacity.
        /// </summary>
        /// <param name="capacity"></param>
        public void EnsureCapacity(int capacity)
        {
            int leftover = capacity - _array.Length;

            if (leftover <= 0)
            {
                return;
            }

            GrowBy(leftover);
        }
    }
}
