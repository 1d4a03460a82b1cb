/*
 * Tests ObjectPool, BufferPool and DynamicBufferPool: what Acquire hands out, what Release takes
 * back and clears, and what Clear does with the objects it holds.
 */
using System;
using System.IO;
using EVRARO.Network.Common;
using Xunit;

namespace EVRARO.Network.Tests
{
    public class PoolTests
    {
        [Fact]
        public void ObjectPoolHandsOutReleasesWithTheClearerAndDisposesOnClear()
        {
            var cleared = 0;
            var pool = new ObjectPool<MemoryStream>(2, () => new MemoryStream(), s => { cleared++; s.SetLength(0); });

            var first = pool.Acquire();
            // Three acquires against a first argument of 2 still succeed and leave none available.
            pool.Acquire();
            pool.Acquire();
            Assert.Equal(0, pool.AvailableCount);

            first.WriteByte(1);
            pool.Release(first);
            Assert.Equal(1, cleared);
            Assert.Equal(0, first.Length);
            Assert.Equal(1, pool.AvailableCount);

            // Clear empties the pool and disposes what it held, so the released stream can no
            // longer be read.
            pool.Clear();
            Assert.Equal(0, pool.AvailableCount);
            Assert.False(first.CanRead);
        }

        [Fact]
        public void BufferPoolMakesBuffersOfItsSize()
        {
            var pool = new BufferPool(1, 16);

            var buffer = pool.Acquire();
            Assert.Equal(16, buffer.Length);
            Assert.Equal(16, pool.Acquire().Length);
            pool.Release(buffer);
            Assert.Same(buffer, pool.Acquire());
        }

        [Fact]
        public void DynamicPoolRoundsUpToBucketsAndReusesReleasedBuffers()
        {
            var pool = new DynamicBufferPool();

            // Sizes are rounded up, 10 to 256 and 1000 to 1024; Acquire with no size gives 512,
            // and 2000000 is given at its exact size.
            Assert.Equal(256, pool.Acquire(10).Length);
            Assert.Equal(512, pool.Acquire().Length);
            var buffer = pool.Acquire(1000);
            Assert.Equal(1024, buffer.Length);
            Assert.Equal(2000000, pool.Acquire(2000000).Length);

            pool.Release(buffer);
            pool.Release(new byte[2000000]);
            Assert.Equal(2, pool.AvailableCount);
            // A request for 600 also rounds to 1024 and gets the released buffer back; the request
            // for 1500000 reuses the released 2000000-byte buffer.
            Assert.Same(buffer, pool.Acquire(600));
            Assert.Equal(2000000, pool.Acquire(1500000).Length);
            Assert.Equal(0, pool.AvailableCount);

            Assert.Throws<InvalidOperationException>(() => pool.Release(new byte[300]));
        }
    }
}
