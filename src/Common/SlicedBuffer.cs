/*
 * Wraps a SocketAsyncEventArgs and its byte array as a network buffer whose valid data always
 * starts at index 0 and runs for count bytes. New data is not copied in. The socket operation
 * writes into the array at the offset set on the args, and WriteFrom, given that same array, then
 * only advances count. Take and Reset(int) move the unconsumed tail to the front and point the
 * args at the free space after it, so the next receive continues the same contiguous run. The
 * count field, the array and the args' buffer window are shared state that these methods keep in
 * step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;

namespace EVRARO.Network.Common
{
    /// <summary>
    /// 这个类型其实就是一个 SocketAsyncEventArgs，只不过进行了包装处理，
    /// 使得其成为一个 INetBuffer，可以直接放入到 INetBufferPool 中来进行统一管理。
    /// @see INetBuffer
    /// @see SocketAsyncEventArgs
    /// </summary>
    public sealed class SlicedBuffer : INetBuffer, IDisposable, IEnumerable<byte>
    {
        private const string NoEnoughSpace = "网络缓冲区没有足够的剩余空间来应对读取要求！";

        /// <summary>
        /// The args whose offset and length Reset moves. Dispose clears it.
        /// </summary>
        private SocketAsyncEventArgs saea;
        /// <summary>
        /// Cached e.Buffer. WriteFrom compares incoming arrays against this reference.
        /// </summary>
        private byte[] buffer;
        /// <summary>
        /// Number of valid bytes from index 0. After a Reset it is also the offset where the next
        /// receive writes.
        /// </summary>
        private int count;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="e"></param>
        public SlicedBuffer(SocketAsyncEventArgs e)
        {
            // A buffer must already be attached, because Capacity and every copy use this array.
            if (e == null || e.Buffer == null)
            {
                throw new ArgumentNullException("e");
            }

            this.saea = e;
            this.buffer = e.Buffer;
            this.count = 0;
        }

        /// <summary>
        /// 获取当前缓冲区中所包含的数据大小。
        /// </summary>
        public uint Count
        {
            get { return (uint)this.count; }
        }

        /// <summary>
        /// 获取当前缓冲区中的总容量。
        /// </summary>
        public uint Capacity
        {
            get { return (uint)this.buffer.Length; }
        }

        /// <summary>
        /// 获取当前缓冲区所使用的底层缓冲区。
        /// </summary>
        public byte[] GetBuffer()
        {
            return this.buffer;
        }

        /// <summary>
        /// 批量复制内部的几个字节到别的缓冲区中。
        /// </summary>
        /// <param name="srcIndex"></param>
        /// <param name="array"></param>
        /// <param name="dstIndex"></param>
        /// <param name="count"></param>
        /// <returns>返回实际复制的字节数。</returns>
        public int CopyTo(int srcIndex, byte[] array, int dstIndex, int count)
        {
            if (srcIndex < 0 || srcIndex >= this.count)
            {
                throw new ArgumentOutOfRangeException("srcIndex");
            }
            if (array == null)
            {
                throw new ArgumentNullException("array");
            }
            if (dstIndex < 0)
            {
                throw new ArgumentOutOfRangeException("dstIndex");
            }
            if (count < 0)
            {
                throw new ArgumentOutOfRangeException("count");
            }
            if (array.Length - dstIndex < count)
            {
                throw new ArgumentException("array's length, dstIndex, count 三者关系不匹配！");
            }

            // Clamps to the bytes held after srcIndex. With 10 held, srcIndex 4 and a request for
            // 8, only 6 bytes are copied and 6 is returned. An empty buffer fails the srcIndex
            // check above for any request, even a count of 0.
            count = Math.Min(this.count - srcIndex, count);
            CopyExtensions.FastCopy(this.buffer, srcIndex, array, dstIndex, count);
            return count;
        }

        /// <summary>
        /// 批量填充，返回填充到缓冲区中的总字节数。
        /// 此方法已经调整了内部的偏移量，调用者不用做任何的特殊处理了。
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        /// <param name="count"></param>
        /// <returns>返回填充到缓冲区中的总字节数。</returns>
        public int WriteFrom(byte[] buffer, int offset, int count)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }
            if (offset < 0)
            {
                throw new ArgumentOutOfRangeException("offset");
            }
            if (count < 0)
            {
                throw new ArgumentOutOfRangeException("count");
            }
            if (buffer.Length - offset < count)
            {
                throw new ArgumentException("buffer's length, offset, count 三者关系不匹配！");
            }
            // Only this buffer's own array is accepted, since the bytes are taken to be already
            // written in place by the socket.
            if (this.buffer != buffer)
            {
                throw new InvalidOperationException("不是同一个 buffer！");
            }

            // Only the count grows and no bytes move. The offset argument plays no part beyond the
            // bounds checks.
            this.count += count;
            return count;
        }

        /// <summary>
        /// 填充未支持。
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        /// <param name="count"></param>
        /// <returns> 抛出异常。 </returns>
        public int WriteFrom(INetBuffer buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// 填充未支持。
        /// </summary>
        /// <param name="segment"></param>
        /// <returns> 抛出异常。 </returns>
        public int WriteFrom(BufferSegment segment)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// 拿走第一部份数据到指定的容器中。
        /// </summary>
        /// <param name="array"></param>
        /// <param name="startIndex"></param>
        /// <param name="count"></param>
        public void Take(byte[] array, int startIndex, int count)
        {
            // Uses the clamped count CopyTo returns. With 10 held and 4 taken, Reset(6) shifts
            // bytes 4..9 down to 0..5. Taking everything gives rest 0, which runs the plain Reset.
            count = this.CopyTo(0, array, startIndex, count);
            this.Reset((int)this.Count - count);
        }

        /// <summary>
        /// 拿走第一部份数据到指定的容器中。
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="count"></param>
        public void Take(INetBuffer buffer, int count)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }
            if (count < 0 || count > this.Count)
            {
                throw new ArgumentOutOfRangeException("count");
            }

            // Gives the destination this array from index 0. A SlicedBuffer destination accepts it
            // only if it wraps the same array.
            buffer.WriteFrom(this.buffer, 0, count);
            this.Reset((int)this.Count - count);
        }

        /// <summary>
        /// 把内部数据重新复制到一个数组中并返回
        /// </summary>
        public byte[] ToArray()
        {
            byte[] array = new byte[this.count];
            // Needed because CopyTo throws for srcIndex 0 when nothing is held.
            if (this.count > 0)
            {
                this.CopyTo(0, array, 0, this.count);
            }
            return array;
        }

        /// <summary>
        /// 进行重置。这里的个数是调用者让其保留的字节个数（一般情况下是一个消息的个数）。
        /// 如果调用者希望保存 5（保留字段的长度） 个，那么 rest 就传入 5，在内部则会偏移 (Buffer.Count - 5) 个字节的指针，
        /// 这样下次填充，调用者如果依然调用 WriteFrom 方法（Buffer的尾部），由于里面的计数是相对于偏移得到的指针是线性的，
        /// 所以就出现了填充动作，把偏移的几个字节空出来填充，从而形成了一个连续的字节序列。
        /// 但是这里有个问题显而易见：它会挪动外部的大量的缓冲区数据，这样的性能还是没有 CircularBuffer 好，
        /// 因为它要么不挪动，要么读取达到 N 要求之后只挪动指针。
        /// </summary>
        /// <param name="rest"></param>
        public void Reset(int rest)
        {
            if (rest < 0)
            {
                throw new ArgumentOutOfRangeException("rest");
            }
            if (rest == 0)
            {
                this.Reset();
                return;
            }

            // Keeps the last rest bytes. With count 20 and rest 5, start is 15 and bytes 15..19
            // move to 0..4. rest must not exceed count.
            var start = this.count - rest;
            CopyExtensions.FastCopy(this.buffer, start, this.buffer, 0, rest);
            this.count = rest;
            // The next receive writes at index rest over the remaining length, right after the
            // kept bytes.
            this.saea.SetBuffer(rest, this.buffer.Length - this.count);
        }

        /// <summary>
        /// 重置，把偏移数 Count 设置为 0。
        /// 似乎没什么作用，因为无论如何它的索引总指向得是头指针位置，
        /// 也就是说是调用者主动设定偏移量，所以这个东西的作用只有 Reset(int rest) 用到了。
        /// </summary>
        public void Reset()
        {
            this.count = 0;
            // Hands the whole array back to the args for the next receive.
            this.saea.SetBuffer(0, this.buffer.Length);
        }

        /// <summary>
        /// 重写索引器
        /// </summary>
        public byte this[int index]
        {
            // Reaches any index of the array, not only the first Count bytes.
            get { return this.buffer[index]; }
            set { this.buffer[index] = value; }
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // Only drops references; the SocketAsyncEventArgs itself is not disposed here.
            // Afterwards, members that touch the array or args fail on null.
            if (this.saea != null && this.buffer != null)
            {
                this.saea = null;
                this.buffer = null;
            }
        }

        /// <summary>
        /// 获取用于遍历的迭代器
        /// </summary>
        /// <returns></returns>
        public IEnumerator<byte> GetEnumerator()
        {
            // Yields only the valid bytes 0..Count-1, rereading Count on each step.
            for (int i = 0; i < this.Count; ++i)
            {
                yield return this[i];
            }
        }

        /// <summary>
        /// 同上
        /// </summary>
        /// <returns></returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
