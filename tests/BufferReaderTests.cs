/*
 * Tests BufferReader over a whole SlicedBuffer and over a BufferSegment: values are read most
 * significant byte first, and a segment reader stops at the end of its segment.
 */
using System;
using EVRARO.Network.Common;
using Xunit;

namespace EVRARO.Network.Tests
{
    public class BufferReaderTests
    {
        private static SlicedBuffer Received(params byte[] data)
        {
            var wire = new Wire();
            wire.Receive(data, 0, data.Length);
            return wire.Buffer;
        }

        [Fact]
        public void ReadsEveryValueMostSignificantByteFirst()
        {
            // The boolean takes any nonzero byte as true; the string has a 2-byte length of 4 that
            // counts UTF-8 bytes, not characters, since é takes two.
            var reader = new BufferReader(Received(
                2, 0x80, 0xFF,
                0xFF, 0xFE, 0xFF, 0xFE,
                0x80, 0, 0, 1, 0xFF, 0xFF, 0xFF, 0xFF,
                0, 0, 0, 1, 0x80, 0, 0, 0, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFE,
                0x3F, 0xC0, 0, 0, 0x3F, 0xF8, 0, 0, 0, 0, 0, 0,
                0, 4, (byte)'h', 0xC3, 0xA9, (byte)'!',
                7, 8, 9));

            Assert.True(reader.ReadBoolean());
            Assert.Equal(0x80, reader.ReadByte());
            Assert.Equal(-1, reader.ReadSByte());
            Assert.Equal(-2, reader.ReadInt16());
            Assert.Equal(0xFFFE, reader.ReadUInt16());
            Assert.Equal(unchecked((int)0x80000001), reader.ReadInt32());
            Assert.Equal(uint.MaxValue, reader.ReadUInt32());
            Assert.Equal(6442450944L, reader.ReadInt64());
            Assert.Equal(ulong.MaxValue - 1, reader.ReadUInt64());
            Assert.Equal(1.5f, reader.ReadSingle());
            Assert.Equal(1.5, reader.ReadDouble());
            Assert.Equal("hé!", reader.ReadString());
            Assert.Equal(new byte[] { 7 }, reader.ReadBytes(1));
            var rest = new byte[5];
            // ReadBytes into an array returns how many bytes it got, 2 here, and leaves the rest
            // of the array untouched.
            Assert.Equal(2, reader.ReadBytes(rest));
            Assert.Equal(new byte[] { 8, 9, 0, 0, 0 }, rest);
        }

        [Fact]
        public void SegmentReaderSkipsResetsAndRefusesShortReads()
        {
            var buffer = Received(9, 9, 0, 1, 0, 2, 9);
            // The segment covers 0,1,0,2; the final 9 in the buffer lies outside it, so the reads
            // below still throw.
            var reader = new BufferReader(new BufferSegment(buffer, 2, 4));

            reader.Skip(2);
            Assert.Equal(2, reader.AvailableCount);
            Assert.Equal(2, reader.ReadInt16());
            Assert.Equal(0, reader.AvailableCount);
            Assert.Throws<InvalidOperationException>(() => reader.ReadByte());
            Assert.Throws<InvalidOperationException>(() => reader.Skip(1));

            reader.Reset();
            Assert.Equal(4, reader.AvailableCount);
            // Reads that need more than the 4 bytes left throw and leave the position where it
            // was, as the ReadInt32 that follows shows.
            Assert.Throws<InvalidOperationException>(() => reader.ReadInt64());
            Assert.Throws<InvalidOperationException>(() => reader.ReadBytes(5));
            Assert.Equal(0x00010002, reader.ReadInt32());
        }
    }
}
