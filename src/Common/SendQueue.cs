/*
 * Holds outgoing bytes in fixed-size chunks taken from an IBufferPool. Full chunks wait in a FIFO
 * queue, the newest, partly filled chunk stays in buffer with offset bytes used, and bytesCount
 * totals both. TryEnqueue stores a whole write or none of it within capacity. TryDequeue gives the
 * sender the oldest full chunk, or else the tail, and returns that chunk to the pool, while CopyTo
 * and ToArray read from the front without removing anything. One lock guards all of this state.
 */
using System;
using System.Collections.Generic;

namespace EVRARO.Network.Common
{
    /// <summary>
    /// 一个至少异步IO发送数据队列
    /// </summary>
    public sealed class SendQueue : IDisposable
    {
        public SendQueue(IBufferPool pool, int bufferSize, int maxCount = 256)
        {
            if (pool == null)
            {
                throw new ArgumentNullException("pool");
            }

            // The pool must produce chunks of exactly bufferSize bytes, because every copy below
            // assumes that chunk length.
            if (pool.BufferSize != bufferSize || bufferSize <= 0)
            {
                throw new ArgumentOutOfRangeException("bufferSize");
            }

            if (maxCount <= 0)
            {
                throw new ArgumentOutOfRangeException("maxCount");
            }

            this.pool = pool;
            this.bufferSize = bufferSize;
            this.maxCount = maxCount;
            this.capacity = this.bufferSize * this.maxCount;

            this.queue = new Queue<byte[]>();
            this.offset = 0;
            this.bytesCount = 0;
        }

        public void Dispose()
        {
            // Leaves the queue empty and reusable; the next TryEnqueue simply acquires a fresh
            // chunk.
            lock (this.lockObj)
            {
                foreach (var item in this.queue)
                {
                    this.pool.Release(item);
                }

                if (this.buffer != null)
                {
                    this.pool.Release(this.buffer);
                }

                this.queue.Clear();
                this.queue.TrimExcess();
                this.buffer = null;
                this.offset = 0;
                this.bytesCount = 0;
            }
        }

        /// <summary>
        /// Counts full chunks only; a partly filled tail is not included, so use IsEmpty to test
        /// for bytes.
        /// </summary>
        public int Count
        {
            get
            {
                lock (this.lockObj)
                {
                    return this.queue.Count;
                }
            }
        }


        public int MaxCount
        {
            get
            {
                return this.maxCount;
            }
        }

        /// <summary>
        /// Checks bytes rather than chunks, so a tail chunk holding zero bytes still counts as
        /// empty.
        /// </summary>
        public bool IsEmpty()
        {
            lock (this.lockObj)
            {
                return this.bytesCount == 0;
            }
        }

        /// <summary>
        /// Example: capacity 262144 and bytesCount 262000 leave room for 144 bytes, so count 200
        /// gives false. TryEnqueue calls this while already holding the lock, which C# lock
        /// reentrancy allows.
        /// </summary>
        public bool CanWrite(int count)
        {
            lock (this.lockObj)
            {
                return this.bytesCount + count <= this.capacity;
            }
        }

        public void CopyTo(byte[] array, int startIndex, int count)
        {
            if (array == null)
            {
                throw new ArgumentNullException("array");
            }

            if (startIndex < 0)
            {
                throw new ArgumentOutOfRangeException("startIndex");
            }

            if (count < 0)
            {
                throw new ArgumentOutOfRangeException("count");
            }

            if (array.Length - startIndex < count)
            {
                throw new ArgumentException("array's length, startIndex, count 三者关系不匹配！");
            }

            if (count == 0)
            {
                return;
            }

            lock (this.lockObj)
            {
                // Asking for more than is queued copies only what is there; the validation above
                // still used the unclamped count.
                count = Math.Min(this.bytesCount, count);
                var remaining = count;
                var off = startIndex;
                // Example with bufferSize 1024, two full chunks and a 100-byte tail (bytesCount
                // 2148), and count 3000. Count becomes 2148, both chunks are copied whole, and the
                // tail supplies the last 100 bytes. With count 1500, the first chunk is copied
                // whole and 476 bytes of the second end the loop.
                foreach (var item in this.queue)
                {
                    if (remaining > this.bufferSize)
                    {
                        item.FastCopy(0, array, off, this.bufferSize);
                        off += this.bufferSize;
                        remaining -= this.bufferSize;
                    }
                    else
                    {
                        item.FastCopy(0, array, off, remaining);
                        remaining = 0;
                        break;
                    }
                }

                if (remaining > 0 && this.offset > 0)
                {
                    this.buffer.FastCopy(0, array, off, Math.Min(remaining, this.offset));
                }
            }
        }

        public bool TryEnqueue(byte[] buffer)
        {
            return this.TryEnqueue(buffer, 0, buffer.Length);
        }

        public bool TryEnqueue(byte[] buffer, int startIndex, int count)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }

            if (startIndex < 0)
            {
                throw new ArgumentOutOfRangeException("startIndex");
            }

            if (count < 0)
            {
                throw new ArgumentOutOfRangeException("count");
            }

            if (buffer.Length - startIndex < count)
            {
                throw new ArgumentException("buffer's length, startIndex, count 三者关系不匹配！");
            }

            // Capacity is tested under the lock before anything is copied, so a write is either
            // stored in full or dropped whole with false; nothing partial is ever queued.
            lock (this.lockObj)
            {
                // 容量不够直接丢弃
                if (!this.CanWrite(count))
                {
                    return false;
                }

                // A null tail means the last chunk was queued full or nothing has been enqueued
                // yet. A count of 0 still takes a chunk here and leaves it with offset 0.
                if (this.buffer == null)
                {
                    this.buffer = this.pool.Acquire();
                }

                var sum = this.offset + count;

                if (sum < this.bufferSize)
                {
                    buffer.FastCopy(startIndex, this.buffer, this.offset, count);
                    this.offset += count;
                    this.bytesCount += count;
                    return true;
                }

                // The data exactly fills the tail. The tail is queued and buffer is set to null,
                // so the next write acquires a new chunk instead of writing into the one now
                // queued.
                if (sum == this.bufferSize)
                {
                    buffer.FastCopy(startIndex, this.buffer, this.offset, count);
                    this.bytesCount += count;
                    this.queue.Enqueue(this.buffer);
                    this.buffer = null;
                    this.offset = 0;
                    return true;
                }
                else
                {
                    // 数据要跨越缓冲区边界了
                    var room = this.bufferSize - this.offset;
                    // Example with bufferSize 1024, offset 1000 and count 2100: room is 24, which
                    // closes the tail. The remaining 2076 bytes give two full chunks (leaving
                    // 1052, then 28) and a new tail with offset 28, for 24+1024+1024+28 = 2100
                    // bytes.
                    buffer.FastCopy(startIndex, this.buffer, this.offset, room);
                    this.bytesCount += room;
                    startIndex += room;
                    this.queue.Enqueue(this.buffer);
                    this.offset = 0;
                    var number = count - room;
                    // number is at least 1 here because sum exceeded bufferSize, so the loop
                    // always replaces the reference to the queued tail before returning.
                    while (number > 0)
                    {
                        this.buffer = this.pool.Acquire();
                        if (number >= this.bufferSize)
                        {
                            buffer.FastCopy(startIndex, this.buffer, this.offset, this.bufferSize);
                            this.bytesCount += this.bufferSize;
                            startIndex += this.bufferSize;
                            this.queue.Enqueue(this.buffer);
                            this.buffer = null;
                            this.offset = 0;
                            number -= this.bufferSize;
                        }
                        else
                        {
                            buffer.FastCopy(startIndex, this.buffer, this.offset, number);
                            this.bytesCount += number;
                            this.offset += number;
                            number = 0;
                        }
                    }
                    return true;
                }
            }
        }

        /// <summary>
        /// Works through the same three cases as the array overload, reading the source through its
        /// CopyTo. Here offset is the read position in the source, while this.offset stays the fill
        /// level of the tail.
        /// </summary>
        public bool TryEnqueue(INetBuffer buffer, int offset, int count)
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

            if (buffer.Count - offset < count)
            {
                throw new ArgumentException("buffer's Count, offset, count 三者关系不匹配！");
            }

            lock (this.lockObj)
            {
                // 容量不够直接丢弃
                if (!this.CanWrite(count))
                {
                    return false;
                }

                if (this.buffer == null)
                {
                    this.buffer = this.pool.Acquire();
                }

                var sum = this.offset + count;

                if (sum < this.bufferSize)
                {
                    buffer.CopyTo(offset, this.buffer, this.offset, count);
                    this.offset += count;
                    this.bytesCount += count;
                    return true;
                }

                if (sum == this.bufferSize)
                {
                    buffer.CopyTo(offset, this.buffer, this.offset, count);
                    this.bytesCount += count;
                    this.queue.Enqueue(this.buffer);
                    this.buffer = null;
                    this.offset = 0;
                    return true;
                }
                else
                {
                    // 数据要跨越缓冲区边界了
                    var room = this.bufferSize - this.offset;
                    buffer.CopyTo(offset, this.buffer, this.offset, room);
                    this.bytesCount += room;
                    offset += room;
                    this.queue.Enqueue(this.buffer);
                    this.offset = 0;
                    var number = count - room;
                    while (number > 0)
                    {
                        this.buffer = this.pool.Acquire();
                        if (number >= this.bufferSize)
                        {
                            buffer.CopyTo(offset, this.buffer, this.offset, this.bufferSize);
                            this.bytesCount += this.bufferSize;
                            offset += this.bufferSize;
                            this.queue.Enqueue(this.buffer);
                            this.buffer = null;
                            this.offset = 0;
                            number -= this.bufferSize;
                        }
                        else
                        {
                            buffer.CopyTo(offset, this.buffer, this.offset, number);
                            this.bytesCount += number;
                            this.offset += number;
                            number = 0;
                        }
                    }
                    return true;
                }
            }
        }

        /// <summary>
        /// Forwards the segment's Buffer, Offset and Count to the TryEnqueue overload that matches
        /// them.
        /// </summary>
        public bool TryEnqueue(BufferSegment segment)
        {
            return this.TryEnqueue(segment.Buffer, segment.Offset, segment.Count);
        }

        public int TryDequeue(byte[] array)
        {
            if (array == null)
            {
                throw new ArgumentNullException("array");
            }

            // Requiring exactly bufferSize means any full chunk fits, so the copies below need no
            // length checks.
            if (array.Length != this.bufferSize)
            {
                throw new ArgumentOutOfRangeException("array");
            }

            lock (this.lockObj)
            {
                // Full chunks go out oldest first and the tail only when none is left, so bytes
                // leave in the order they were enqueued.
                if (this.queue.Count != 0)
                {
                    var head = this.queue.Dequeue();
                    // The copy comes before Release, because once the array is returned the pool
                    // can hand it to another user.
                    head.FastCopy(0, array, 0, this.bufferSize);
                    this.pool.Release(head);
                    this.bytesCount -= this.bufferSize;
                    if (this.queue.Count == 0)
                    {
                        this.queue.Clear();
                        this.queue.TrimExcess();
                    }
                    return this.bufferSize;
                }
                else
                {
                    if (this.buffer != null)
                    {
                        // With no full chunks every byte is in the tail, so bytesCount can be
                        // reset to 0. The result is offset, which is 0 for a tail made by a
                        // zero-length enqueue.
                        var res = this.offset;
                        this.buffer.FastCopy(0, array, 0, this.offset);
                        this.pool.Release(this.buffer);
                        this.buffer = null;
                        this.bytesCount = 0;
                        this.offset = 0;
                        return res;
                    }
                    else
                    {
                        return 0;
                    }
                }
            }
        }

        public byte[] ToArray()
        {
            lock(this.lockObj)
            {
                // CopyTo runs inside this same lock, so the array length and the copied bytes come
                // from one state; when the queue is empty the result is a zero-length array.
                var result = new byte[this.bytesCount];
                this.CopyTo(result, 0, this.bytesCount);
                return result;
            }
        }

        private readonly IBufferPool pool;
        private readonly int capacity;
        private readonly int bufferSize;
        private readonly int maxCount;

        private Queue<byte[]> queue;
        private byte[] buffer;
        /// <summary>
        /// Bytes used in buffer, always below bufferSize; this is separate from the offset
        /// parameters of the TryEnqueue overloads.
        /// </summary>
        private int offset;
        /// <summary>
        /// Always equals queue.Count * bufferSize + offset; for example, two full 1024-byte chunks
        /// and a 100-byte tail give 2148.
        /// </summary>
        private int bytesCount;

        private readonly object lockObj = new object();
    }
}
