/*
 * Pools byte arrays of any requested length in 13 size buckets, all guarded by one lock. Acquire
 * rounds the length up to a power of two, maps its exponent to a bucket, and either reuses a
 * pooled array from that bucket or allocates a new one. Release maps an array's length the same
 * way and throws for lengths that Acquire never hands out. Whichever of the two calls comes first
 * creates the bucket lists, and the same happens again after Clear.
 */
using System;
using System.Collections.Generic;

namespace EVRARO.Network.Common
{
    /// <summary>
    /// 动态的bytes池，可以申请任意长度的byte[]数据缓冲区，长度按2的幂向上取整后分桶重用。
    /// 长度不超过256的在0号桶，长度达到1048576及以上的在12号桶，其余按位数放入1-11号桶。
    /// </summary>
    public sealed class DynamicBufferPool : IPool<byte[]>
    {
        private static readonly int[] MultiplyDeBruijnBitPosition2 = 
        {
            // first value is for v == 0
            0, 1, 28, 2, 29, 14, 24, 3, 30, 22, 20, 15, 25, 17, 4, 8, 31, 27, 13, 23, 21, 19, 16, 7, 26, 12, 18, 6, 11, 5, 10, 9
        };

        public const int DefaultBufferSize = 512;
        /// <summary>
        /// These are exponent bounds. Lengths up to 2^8 = 256 share bucket 0, exponents 9 to 19 map
        /// to buckets 1 to 11, and lengths of 2^20 = 1048576 and above go to bucket 12.
        /// </summary>
        private const int MinBase = 8;
        private const int MaxBase = 20;

        /// <summary>
        /// Also true for 0, which only Release can pass (as an empty array); such an array reaches
        /// the exception at the end of Release.
        /// </summary>
        private static bool IsPowerof2(uint v)
        {
            return (v & (v - 1)) == 0;
        }

        /// <summary>
        /// Example: 300 becomes 299, the shifts copy its top bit into every lower bit to give 511,
        /// and the increment gives 512.
        /// </summary>
        private static uint RoundupPowerOf2(uint v)
        {
            // Algorithm from http://graphics.stanford.edu/~seander/bithacks.html#RoundUpPowerOf2
            v--;
            v |= v >> 1;
            v |= v >> 2;
            v |= v >> 4;
            v |= v >> 8;
            v |= v >> 16;
            v++;
            return v;
        }

        /// <summary>
        /// Both callers round v to a power of two first, which this lookup expects.
        /// </summary>
        private static int IntegerLog(uint v)
        {
            // See http://graphics.stanford.edu/~seander/bithacks.html#IntegerLog
            return MultiplyDeBruijnBitPosition2[(v * 0x077CB531U) >> 27];
        }

        public DynamicBufferPool()
        {

        }

        public int AvailableCount
        {
            get
            {
                lock (this.lockObj)
                {
                    var sum = 0;
                    for (int i = 0; i < this.buffers.Count; i++)
                    {
                        sum += this.buffers[i].Count;
                    }
                    return sum;
                }
            }
        }

        public byte[] Acquire()
        {
            return this.Acquire(DefaultBufferSize);
        }

        public byte[] Acquire(int bufferSize)
        {
            if (bufferSize <= 0)
            {
                throw new ArgumentOutOfRangeException("bufferSize");
            }

            lock (this.lockObj)
            {
                if (this.buffers.Count == 0)
                {
                    for (int i = 0; i < 13; i++)
                    {
                        this.buffers.Add(new List<byte[]>());
                    }
                }

                // Examples: 100 rounds to 128 (exponent 7, bucket 0), 300 to 512 (exponent 9,
                // bucket 1), and 600000 to 1048576 (exponent 20, bucket 12).
                var value = (uint)bufferSize;
                value = IsPowerof2(value) ? value : RoundupPowerOf2(value);
                var index = IntegerLog(value);
                if (index <= MinBase)
                {
                    index = 0;
                }
                else if (index > MinBase && index < MaxBase)
                {
                    index -= MinBase;
                }
                else
                {
                    index = 12;
                }

                var list = this.buffers[index];
                // Bucket 12 holds arrays of varied lengths. A new array gets exactly bufferSize,
                // not the rounded value, and a pooled one is taken, newest first, only if it is
                // long enough, so it may be longer than requested.
                if (index == 12)
                {
                    if (list.Count == 0)
                    {
                        return new byte[bufferSize];
                    }

                    for (var i = list.Count - 1; i >= 0; i--)
                    {
                        // 如果缓冲被放回来，如果有足够大的则重用
                        if (list[i].Length >= bufferSize)
                        {
                            var result = list[i];
                            list.RemoveAt(i);
                            return result;
                        }
                    }

                    return new byte[bufferSize];
                }

                if (list.Count == 0)
                {
                    // Bucket 0 always allocates 256 bytes whatever the request, so the array can
                    // come back through Release. Other buckets allocate the rounded length, e.g.
                    // 512 for a request of 300.
                    return index == 0 ? new byte[256] : new byte[value];
                }

                // Buckets 1 to 11 hold only arrays of their exact power-of-two length, so the
                // newest is taken without a size check.
                index = list.Count - 1;
                var buffer = list[index];
                list.RemoveAt(index);
                return buffer;
            }
        }

        public void Clear()
        {
            lock (this.lockObj)
            {
                for (int i = 0; i < this.buffers.Count; i++)
                {
                    this.buffers[i].Clear();
                }
                // Removing the bucket lists themselves makes the next Acquire or Release rebuild
                // all 13.
                this.buffers.Clear();
            }
        }

        public void Release(byte[] buffer)
        {
            if (buffer == null)
            {
                return;
            }

            lock(this.lockObj)
            {
                if (this.buffers.Count == 0)
                {
                    for (int i = 0; i < 13; i++)
                    {
                        this.buffers.Add(new List<byte[]>());
                    }
                }

                // Examples: 256 goes to bucket 0, 4096 to bucket 4 and 2097152 to bucket 12.
                // 600000 is not a power of two but rounds to exponent 20 and joins bucket 12,
                // while 300 or 128 throw.
                var value = (uint)buffer.Length;
                var isPowerof2 = IsPowerof2(value);
                value = isPowerof2 ? value : RoundupPowerOf2(value);
                var index = IntegerLog(value);

                // 0号桶只放本池申请的256字节缓冲，更短的2的幂长度不是从这里申请的。
                if (isPowerof2 && (index > MinBase || value == 256))
                {
                    if (index <= MinBase)
                    {
                        this.buffers[0].Add(buffer);
                        return;
                    }
                    if (index > MinBase && index < MaxBase)
                    {
                        this.buffers[index - MinBase].Add(buffer);
                        return;
                    }

                    if (index >= MaxBase)
                    {
                        this.buffers[12].Add(buffer);
                        return;
                    }
                }
                else
                {
                    // Any length above 524288 rounds to exponent 20 or more and is accepted here.
                    if (index >= MaxBase)
                    {
                        this.buffers[12].Add(buffer);
                        return;
                    }
                    throw new InvalidOperationException("该内存不是从这个动态缓冲池里申请的！");
                }
            }
        }

        private List<List<byte[]>> buffers = new List<List<byte[]>>(13);
        private object lockObj = new object();
    }
}
