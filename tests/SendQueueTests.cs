/*
 * Tests that SendQueue keeps bytes enqueued through each overload in order, hands them out in
 * buffer-sized pieces, and returns every buffer it took from the pool.
 */
using System.Collections.Generic;
using System.Linq;
using EVRARO.Network.Common;
using Xunit;

namespace EVRARO.Network.Tests
{
    public class SendQueueTests
    {
        [Fact]
        public void QueuesBytesInOrderAndReturnsEachBufferOnce()
        {
            var pool = new BufferPool(0, 8);
            // With 8-byte buffers and arguments 8 and 5, the 34 bytes below fill five buffers with
            // 6 bytes free, so 7 more are refused.
            var queue = new SendQueue(pool, 8, 5);
            byte[] data = Enumerable.Range(1, 34).Select(i => (byte)i).ToArray();
            var wire = new Wire();
            wire.Receive(data, 0, data.Length);

            // The array and the INetBuffer range both end on a buffer boundary.
            Assert.True(queue.TryEnqueue(data.Take(16).ToArray()));
            Assert.True(queue.TryEnqueue(new BufferSegment(wire.Buffer, 16, 3)));
            Assert.True(queue.TryEnqueue(wire.Buffer, 19, 13));
            Assert.True(queue.TryEnqueue(data, 32, 2));
            Assert.False(queue.TryEnqueue(new byte[7]));

            Assert.Equal(data, queue.ToArray());
            var copy = new byte[21];
            // CopyTo reads without removing anything: 20 bytes land from index 1 on, and the queue
            // still drains all 34 below.
            queue.CopyTo(copy, 1, 20);
            Assert.Equal(data.Take(20), copy.Skip(1));

            var sent = new List<byte>();
            var chunk = new byte[8];
            int count;
            while ((count = queue.TryDequeue(chunk)) > 0)
            {
                Assert.True(count == 8 || sent.Count == 32);
                sent.AddRange(chunk.Take(count));
            }
            Assert.Equal(data, sent);
            Assert.True(queue.IsEmpty());
            Assert.Equal(5, pool.AvailableCount);

            // The 10 bytes take two buffers from the pool, and Dispose gives them back.
            queue.TryEnqueue(new byte[10]);
            Assert.Equal(3, pool.AvailableCount);
            queue.Dispose();
            Assert.Equal(5, pool.AvailableCount);
        }
    }
}
