using System;
using System.Linq;
using System.Threading;

namespace IxteLor.Collections
{
    public interface IQueue<T>
    {
        bool Push(T t);
        bool Pull(ref T t);
    }

    /// <summary>
    /// Implements a lock-free, non-blocking queue based on a ring-buffer
    /// using <see cref="Interlocked"/> operations. To be lock-free, it must
    /// be used in a producer-consumer scheme, where one thread can write 
    /// and only one thread reads.
    /// </summary>
    /// <typeparam name="T">Any type, must be thread-safe for duel-write (push)/read-write (pull) in the read-only case.</typeparam>
    public class LockFreeRingBufferQueue<T> : IQueue<T>
    {
        /// <summary>
        /// Always a power of two, so "&amp; mask" replaces a modulo; sizeLog2 = 3 gives size 8 and
        /// mask 7.
        /// </summary>
        private readonly long size;
        private readonly long mask;
        private readonly T[] items;

        /// <summary>
        /// Both indices start at -1 and only grow; the queue is empty exactly when they are equal.
        /// </summary>
        private long readIdx = -1;
        private long writeIdx = -1;

        /// <summary>
        /// Creates a new ring buffer queue with for a given byte size (which MUST be a power of 2)
        /// </summary>
        /// <param name="sizeLog2">The log2 of the byte size of the final queue</param>
        public LockFreeRingBufferQueue(uint sizeLog2)
        {
            // A sizeLog2 of 63 or more does not fit as a positive long power of two, so mask and
            // the array size stop being valid.
            size = (long)Math.Pow(2, sizeLog2);

            mask = size - 1;
            items = new T[size];
        }

        /// <summary>
        /// Pushes an item onto the queue; the slot is stored before the index is committed, so only
        /// one thread may push
        /// </summary>
        /// <param name="t">Value to push onto the queue</param>
        /// <returns>If unsuccessful (queue full), returns false, true otherwise</returns>
        public bool Push(T t)
        {
            long originalWriteIdx;
            long desiredWriteIdx;

            do
            {
                // step 1: Increment provisional write position
                originalWriteIdx = Interlocked.Read(ref writeIdx);
                desiredWriteIdx = originalWriteIdx + 1;

                // step 2: check buffer available
                if (originalWriteIdx - size == Interlocked.Read(ref readIdx)) return false;

                // step 3: Store the item, then try to commit our new position
                items[desiredWriteIdx & mask] = t;
            } while (Interlocked.CompareExchange(ref writeIdx, desiredWriteIdx, originalWriteIdx) != originalWriteIdx);

            return true;
        }

        /// <summary>
        /// Attempts to pull an item from the queue into the reference passed in the first argument
        /// </summary>
        /// <param name="t">Location to move data from queue to</param>
        /// <returns>False if the queue was empty, true otherwise</returns>
        public bool Pull(ref T t)
        {
            long originalReadIdx;
            long desiredReadIdx;

            do
            {
                originalReadIdx = Interlocked.Read(ref readIdx);
                desiredReadIdx = originalReadIdx + 1;

                // Equal indices mean nothing is queued to read.
                if (originalReadIdx == Interlocked.Read(ref writeIdx)) return false;

                // Copy the slot before readIdx hands it back to the producer, then verify that
                // no one else has changed our original read pointer location
                t = items[desiredReadIdx & mask];
            } while (Interlocked.CompareExchange(ref readIdx, desiredReadIdx, originalReadIdx) != originalReadIdx);

            return true;
        }

        /// <summary>
        /// Returns whether or not the queue is empty, subject to race, use for latent checking and not relying on any higher level state
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                // Plain reads without Interlocked; on 32-bit platforms a long read can tear, so
                // this is only a hint.
                return readIdx == writeIdx;
            }
        }
    }
}
