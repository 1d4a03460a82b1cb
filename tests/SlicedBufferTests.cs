/*
 * Tests SlicedBuffer over a SocketAsyncEventArgs buffer. WriteFrom registers received bytes,
 * Reset(rest) keeps a tail and moves the receive window after it, and Take removes bytes from the
 * front. The bytes can be read by index, by enumeration and with CopyTo.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using EVRARO.Network.Common;
using Xunit;

namespace EVRARO.Network.Tests
{
    public class SlicedBufferTests
    {
        [Fact]
        public void HoldsReceivedBytesAndKeepsTheTail()
        {
            var wire = new Wire(16);
            var buffer = wire.Buffer;
            wire.Receive(Encoding.ASCII.GetBytes("abcdefgh"), 0, 8);
            Assert.Equal(8u, buffer.Count);
            Assert.Throws<InvalidOperationException>(() => buffer.WriteFrom(new byte[16], 0, 1));

            // Reset(3) keeps the last three bytes at the front, so the next receive starts at
            // offset 3 with 16 - 3 = 13 bytes free.
            buffer.Reset(3);
            Assert.Equal("fgh", Encoding.ASCII.GetString(buffer.ToArray()));
            Assert.Equal(3, wire.Args.Offset);
            Assert.Equal(13, wire.Args.Count);

            wire.Receive(Encoding.ASCII.GetBytes("ij"), 0, 2);
            // Indexing counts from the first kept byte, so index 4 is 'j', the second newly
            // received byte.
            Assert.Equal((byte)'j', buffer[4]);
            Assert.Equal("fghij", Encoding.ASCII.GetString(buffer.ToArray()));
            Assert.Equal("ghij", new string(buffer.Skip(1).Select(b => (char)b).ToArray()));

            var copy = new byte[4];
            // Only 2 bytes exist from index 3 on, so CopyTo copies 2 of the 3 asked for and
            // returns that count.
            Assert.Equal(2, buffer.CopyTo(3, copy, 1, 3));
            Assert.Equal(new byte[] { 0, (byte)'i', (byte)'j', 0 }, copy);

            var taken = new byte[2];
            // Take removes bytes from the front; the bytes left after them stay readable.
            buffer.Take(taken, 0, 2);
            Assert.Equal("fg", Encoding.ASCII.GetString(taken));
            Assert.Equal("hij", Encoding.ASCII.GetString(buffer.ToArray()));

            var target = new Target();
            buffer.Take(target, 1);
            Assert.Equal("h", Encoding.ASCII.GetString(target.Bytes.ToArray()));
            Assert.Equal("ij", Encoding.ASCII.GetString(buffer.ToArray()));
            // After the takes, the two remaining bytes sit at the start, so the receive offset is
            // 2.
            Assert.Equal(2, wire.Args.Offset);

            // Reset(0) drops everything and gives back the full 16-byte window.
            buffer.Reset(0);
            Assert.Equal(0u, buffer.Count);
            Assert.Equal(0, wire.Args.Offset);
            Assert.Equal(16, wire.Args.Count);
        }

        /// <summary>
        /// A target for Take(INetBuffer, int) that keeps the bytes written to it; a SlicedBuffer
        /// target would refuse an array other than its own.
        /// </summary>
        private sealed class Target : INetBuffer
        {
            public readonly List<byte> Bytes = new List<byte>();
            /// <summary>
            /// Only WriteFrom(byte[], int, int) and enumeration work; every other member throws
            /// NotSupportedException, so a Take that reached one of them would fail the test.
            /// </summary>
            public int WriteFrom(byte[] array, int startIndex, int count) { Bytes.AddRange(array.Skip(startIndex).Take(count)); return count; }
            public uint Capacity => throw new NotSupportedException();
            public uint Count => throw new NotSupportedException();
            public int CopyTo(int srcIndex, byte[] array, int dstIndex, int count) => throw new NotSupportedException();
            public int WriteFrom(INetBuffer buffer, int offset, int count) => throw new NotSupportedException();
            public int WriteFrom(BufferSegment segment) => throw new NotSupportedException();
            public void Take(byte[] array, int startIndex, int count) => throw new NotSupportedException();
            public void Take(INetBuffer buffer, int count) => throw new NotSupportedException();
            public byte[] ToArray() => throw new NotSupportedException();
            public void Reset(int rest) => throw new NotSupportedException();
            public void Reset() => throw new NotSupportedException();
            public byte this[int index] { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public void Dispose() { }
            public IEnumerator<byte> GetEnumerator() => Bytes.GetEnumerator();
            IEnumerator IEnumerable.GetEnumerator() => Bytes.GetEnumerator();
        }
    }
}
