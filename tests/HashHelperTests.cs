/*
 * Checks that the HashHelper overloads for an array range, a whole array, an INetBuffer range and
 * a BufferSegment give the same hash for the same bytes and seed.
 */
using System.Text;
using EVRARO.Network.Common;
using Xunit;

namespace EVRARO.Network.Tests
{
    public class HashHelperTests
    {
        [Theory]
        [InlineData("", 0u, 0x02CC5D05u)]
        [InlineData("abc", 0u, 0x32D153FFu)]
        [InlineData("Nobody inspects the spammish repetition", 1234567u, null)]
        public void OverloadsAgreeOnTheSameBytesAndSeed(string text, uint seed, uint? known)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            // The range sits at an odd offset, between other bytes, in both the array and the buffer.
            byte[] padded = Encoding.ASCII.GetBytes("#" + text + "#");
            var wire = new Wire();
            wire.Receive(padded, 0, padded.Length);
            var segment = new BufferSegment(wire.Buffer, 1, bytes.Length);

            uint hash = HashHelper.HashOf(bytes, 0, bytes.Length, seed);

            if (known.HasValue)
                Assert.Equal(known.Value, hash);
            // The whole-array overload is compared only when the seed is 0, the seed it is
            // expected to use.
            if (seed == 0)
                Assert.Equal(hash, HashHelper.HashOf(bytes));
            Assert.Equal(hash, HashHelper.HashOf(padded, 1, bytes.Length, seed));
            // An empty range at the very end of an array hashes the same as an empty array.
            Assert.Equal(HashHelper.HashOf(new byte[0], 0, 0, seed), HashHelper.HashOf(padded, padded.Length, 0, seed));
            Assert.Equal(hash, HashHelper.HashOf(wire.Buffer, 1, bytes.Length, seed));
            Assert.Equal(hash, HashHelper.HashOf(ref segment, seed));
        }
    }
}
