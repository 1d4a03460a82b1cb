/*
 * Computes a 32-bit non-cryptographic hash over a byte range, either from a byte array through a
 * pinned pointer or from an INetBuffer by index, with the same steps on both paths. Input of 16
 * bytes or more is consumed in 16-byte stripes across four accumulators, which are then merged.
 * Remaining 4-byte words and single bytes are folded in one at a time, and a final round of shifts
 * and multiplies finishes the value. All arithmetic is on uint and relies on wrap-around.
 */
using System;
using System.Runtime.CompilerServices;

namespace EVRARO.Network.Common
{
    /// <summary>
    /// 提供哈希函数支持。
    /// 除了把类提干活代码和性能优化的代码之外，还在数据的计算过程中增加了更多的
    /// 数据读取方法，使得支持的数据在进行哈希计算时更大程度上避免数据的类型转换
    /// 带来的运行性能的损失，这种方式也更加直观。
    /// </summary>
    public static class HashHelper
    {
        /// <summary>
        /// Both HashOf implementations share these five constants, so changing any one of them
        /// changes every hash produced.
        /// </summary>
        private const uint PRIME32_1 = 2654435761U;
        private const uint PRIME32_2 = 2246822519U;
        private const uint PRIME32_3 = 3266489917U;
        private const uint PRIME32_4 = 668265263U;
        private const uint PRIME32_5 = 374761393U;

        /// <summary>
        /// 对整数进行位数的循环移动。
        /// </summary>
        /// <param name="value">被移动的数值。</param>
        /// <param name="count">位数。</param>
        /// <returns>移动后的值。</returns>
        private static uint RotateLeft(uint value, int count)
        {
            // count is always 1, 7, 11, 12, 13, 17 or 18 here, so the right shift stays between 14
            // and 31 bits.
            return (value << count) | (value >> (32 - count));
        }

        /// <summary>
        /// 将指定的指针解码为一个 32 位的无符号整数。
        /// </summary>
        /// <param name="ptr">指针。</param>
        /// <returns>解码结果。</returns>
        private static unsafe uint ToUInt32(byte* ptr)
        {
            IntPtr p = new IntPtr(ptr);
            // An address divisible by 4 is read as one native uint. Otherwise the bytes are
            // assembled by hand.
            if (((IntPtr.Size == 4 ? p.ToInt32() : p.ToInt64()) & 3) == 0)
                return *(uint*)ptr;

            // Both branches build the value in host byte order, the same value the aligned read
            // returns, so alignment never changes the hash.
            if (BitConverter.IsLittleEndian)
                return (uint)((*ptr) | (ptr[1] << 8) | (ptr[2] << 16) | (ptr[3] << 24));
            else
                return (uint)((*ptr) << 24 | ptr[1] << 16 | ptr[2] << 8 | ptr[3]);
        }

        /// <summary>
        /// 将网络缓冲区中的数据解码为一个 32 位的无符号整数。
        /// </summary>
        /// <param name="buffer">网络缓冲区。</param>
        /// <param name="offset">偏移。</param>
        /// <returns>解码结果。</returns>
        private static uint ToUInt32(INetBuffer buffer, int offset)
        {
            // Uses the same host-order assembly as the pointer version, so for the same bytes and
            // seed this overload gives the same result as the byte-array overload.
            if (BitConverter.IsLittleEndian)
                return (uint)(buffer[offset] | (buffer[offset + 1] << 8) | (buffer[offset + 2] << 16) | (buffer[offset + 3] << 24));
            else
                return (uint)(buffer[offset] << 24 | buffer[offset + 1] << 16 | buffer[offset + 2] << 8 | buffer[offset + 3]);
        }

        /// <summary>
        /// 基于指针计算指定内存区域的哈希值。
        /// </summary>
        /// <param name="input">指针。</param>
        /// <param name="count">计算的字节数量。</param>
        /// <param name="seed">初始种子值。</param>
        /// <returns>哈希值。</returns>
        private static unsafe uint HashOf(byte* input, int count, uint seed)
        {
            uint h;
            byte* p = input;
            byte* end = p + count;
            // Under 16 bytes the stripe phase is skipped entirely, and h starts from seed +
            // PRIME32_5.
            if (count >= 16)
            {
                // The loop continues while at least 16 bytes remain. Example with 37 bytes:
                // stripes end at 16 and 32, one 4-byte word takes p to 36, and one single byte is
                // left.
                byte* limit = end - 16;
                uint v1 = seed + PRIME32_1 + PRIME32_2;
                uint v2 = seed + PRIME32_2;
                uint v3 = seed + 0;
                uint v4 = seed - PRIME32_1;

                do
                {
                    // Each lane takes one 4-byte word per stripe: it adds the word times
                    // PRIME32_2, rotates left by 13, then multiplies by PRIME32_1.
                    v1 += ToUInt32(p) * PRIME32_2; v1 = RotateLeft(v1, 13); v1 *= PRIME32_1; p += 4;
                    v2 += ToUInt32(p) * PRIME32_2; v2 = RotateLeft(v2, 13); v2 *= PRIME32_1; p += 4;
                    v3 += ToUInt32(p) * PRIME32_2; v3 = RotateLeft(v3, 13); v3 *= PRIME32_1; p += 4;
                    v4 += ToUInt32(p) * PRIME32_2; v4 = RotateLeft(v4, 13); v4 *= PRIME32_1; p += 4;
                }
                while (p <= limit);

                // The four lanes are merged with different rotations before the length is added.
                h = RotateLeft(v1, 1) + RotateLeft(v2, 7) + RotateLeft(v3, 12) + RotateLeft(v4, 18);
            }
            else
                h = seed + PRIME32_5;

            // count is added as given, so the full length always contributes, including 0 for
            // empty input.
            h += (uint)count;

            // Consumes any whole 4-byte words left after the stripes, at most three.
            while (p + 4 <= end)
            {
                h += ToUInt32(p) * PRIME32_3;
                h = (RotateLeft(h, 17) * PRIME32_4);
                p += 4;
            }

            // Folds in the up to three trailing bytes one at a time.
            while (p < end)
            {
                h += *p * PRIME32_5;
                h = RotateLeft(h, 11) * PRIME32_1;
                p++;
            }

            // The final mixing rounds run for every input length, including zero.
            h ^= h >> 15;
            h *= PRIME32_2;
            h ^= h >> 13;
            h *= PRIME32_3;
            h ^= h >> 16;
            return h;
        }

        /// <summary>
        /// 基于字节数组计算指定内存区域的哈希值。
        /// </summary>
        /// <param name="buffer">待计算的字节数组。</param>
        /// <param name="offset">偏移。</param>
        /// <param name="count">计算的字节数量。</param>
        /// <param name="seed">初始种子值。</param>
        /// <returns>哈希值。</returns>
        public static unsafe uint HashOf(byte[] buffer, int offset, int count, uint seed = 0)
        {
            if (buffer == null)
                throw new ArgumentNullException("buffer");

            if (offset < 0)
                throw new ArgumentOutOfRangeException("offset");

            if (count < 0)
                throw new ArgumentOutOfRangeException("count");

            // Together with the offset check, this keeps offset + count inside the array.
            if (buffer.Length - offset < count)
                throw new ArgumentException("buffer's length, offset, count 三者关系不匹配！");

            // Pinning stops the array from moving while HashOf reads through the pointer. The
            // array itself is pinned, not buffer[offset], so an empty range at its end is hashed.
            fixed (byte* p = buffer)
                return HashOf(p + offset, count, seed);
        }

        /// <summary>
        /// 基于字节数组计算指定内存区域的哈希值。
        /// </summary>
        /// <param name="buffer">待计算的字节数组。</param>
        /// <returns>哈希值。</returns>
        public static uint HashOf(byte[] buffer)
        {
            // Hashes the whole array with seed 0.
            return HashOf(buffer, 0, buffer.Length, 0);
        }

        /// <summary>
        /// 基于网络缓冲区计算指定内存区域的哈希值。
        /// </summary>
        /// <param name="buffer">待计算的网络缓冲区。</param>
        /// <param name="offset">偏移。</param>
        /// <param name="count">计算的字节数量。</param>
        /// <param name="seed">初始种子值。</param>
        /// <returns>哈希值。</returns>
        public static uint HashOf(INetBuffer buffer, int offset, int count, uint seed = 0)
        {
            if (buffer == null)
                throw new ArgumentNullException("buffer");

            if (offset < 0)
                throw new ArgumentOutOfRangeException("offset");

            if (count < 0)
                throw new ArgumentOutOfRangeException("count");

            // Applies the same range rule as the array overload, measured against buffer.Count.
            if (buffer.Count - offset < count)
                throw new ArgumentException("buffer's Count, offset, count 三者关系不匹配！");

            reader.Reset(buffer, offset, count);

            uint h;
            // p is an index into buffer here, not a pointer, so limit and end are indexes too. The
            // steps match the pointer version line for line.
            int p = offset;
            int end = p + count;
            if (count >= 16)
            {
                int limit = end - 16;
                uint v1 = seed + PRIME32_1 + PRIME32_2;
                uint v2 = seed + PRIME32_2;
                uint v3 = seed + 0;
                uint v4 = seed - PRIME32_1;

                do
                {
                    v1 += ToUInt32(buffer, p) * PRIME32_2; v1 = RotateLeft(v1, 13); v1 *= PRIME32_1; p += 4;
                    v2 += ToUInt32(buffer, p) * PRIME32_2; v2 = RotateLeft(v2, 13); v2 *= PRIME32_1; p += 4;
                    v3 += ToUInt32(buffer, p) * PRIME32_2; v3 = RotateLeft(v3, 13); v3 *= PRIME32_1; p += 4;
                    v4 += ToUInt32(buffer, p) * PRIME32_2; v4 = RotateLeft(v4, 13); v4 *= PRIME32_1; p += 4;
                }
                while (p <= limit);

                h = RotateLeft(v1, 1) + RotateLeft(v2, 7) + RotateLeft(v3, 12) + RotateLeft(v4, 18);
            }
            else
                h = seed + PRIME32_5;

            h += (uint)count;

            while (p + 4 <= end)
            {
                h += ToUInt32(buffer, p) * PRIME32_3;
                h = (RotateLeft(h, 17) * PRIME32_4);
                p += 4;
            }

            while (p < end)
            {
                // buffer[p] is widened before the multiply, as in the pointer version.
                h += buffer[p] * PRIME32_5;
                h = RotateLeft(h, 11) * PRIME32_1;
                p++;
            }

            h ^= h >> 15;
            h *= PRIME32_2;
            h ^= h >> 13;
            h *= PRIME32_3;
            h ^= h >> 16;
            return h;
        }

        /// <summary>
        /// 基于网络缓冲区计算指定内存区域的哈希值。
        /// </summary>
        /// <param name="segment">待计算的数据段。</param>
        /// <param name="seed">初始种子值。</param>
        /// <returns>哈希值。</returns>
        public static uint HashOf(ref BufferSegment segment, uint seed = 0)
        {
            // Forwards the segment's own range, so the same checks apply.
            return HashOf(segment.Buffer, segment.Offset, segment.Count, seed);
        }

        private static BufferReader reader = new BufferReader();
    }
}
