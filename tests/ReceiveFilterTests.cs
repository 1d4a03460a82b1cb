/*
 * Tests the length and terminator receive filters and FindMark, which cut units out of received
 * bytes, report where a unit ends and carry partial progress forward.
 */
using System.Text;
using EVRARO.Network.Common;
using EVRARO.Network.Protocols;
using Xunit;

namespace EVRARO.Network.Tests
{
    public class ReceiveFilterTests
    {
        private static SlicedBuffer Received(string text)
        {
            var wire = new Wire();
            // Latin1 maps each character to one byte, so text.Length is the byte count and \xFF
            // stays a single byte.
            wire.Receive(Encoding.Latin1.GetBytes(text), 0, text.Length);
            return wire.Buffer;
        }

        [Fact]
        public void LengthFilterCutsFixedUnits()
        {
            var buffer = Received("0123456789");
            var filter = new LengthReceiveFilter(4);
            int rest;

            // From offset 3 the 4-byte unit is "3456", and rest is the 3 bytes after it.
            BufferSegment segment = filter.Filter(buffer, 3, out rest);
            Assert.Equal(FilterState.Completed, filter.State);
            Assert.Equal("3456", Encoding.ASCII.GetString(segment));
            Assert.Equal(3, rest);

            // Only 2 bytes follow offset 8, fewer than 4, so the filter is Partial and returns no
            // segment.
            Assert.True(filter.Filter(buffer, 8, out rest).IsEmpty());
            Assert.Equal(FilterState.Partial, filter.State);
            Assert.Equal(2, rest);

            filter.Reset();
            Assert.Equal(FilterState.None, filter.State);
        }

        [Fact]
        public void TerminatorFilterCutsLinesAfterARepeatedFirstByte()
        {
            var filter = new TerminatorReceiveFilter(new byte[] { 13, 10 });
            var buffer = Received("AB\r\r\nCD\r\n");
            int rest;

            // The first \r is followed by another \r, so matching starts again at the second one;
            // the segment ends with the terminator, and rest counts "CD\r\n".
            BufferSegment segment = filter.Filter(buffer, 0, out rest);
            Assert.Equal(FilterState.Completed, filter.State);
            Assert.Equal("AB\r\r\n", Encoding.ASCII.GetString(segment));
            Assert.Equal(4, rest);

            Assert.True(filter.Filter(Received("EF\r"), 0, out rest).IsEmpty());
            Assert.Equal(FilterState.Partial, filter.State);
            Assert.Equal(3, rest);
            Assert.Equal(1, filter.Matched);

            int matched, length;
            Assert.True(Received("\x01\xFF\xFF\xFE").FindMark(new byte[] { 0xFF, 0xFE }, 0, 0, out matched, out length));
            Assert.Equal(4, length);
        }

        [Fact]
        public void FindMarkCarriesProgressAcrossCalls()
        {
            var mark = new byte[] { 13, 10 };
            int matched, length;

            // Scanning from offset 1 covers 2 bytes and ends with one byte of the mark matched;
            // that count is passed into the next call.
            Assert.False(Received("XY\r").FindMark(mark, 1, 0, out matched, out length));
            Assert.Equal(1, matched);
            Assert.Equal(2, length);

            // The "\n" completes the mark after 1 byte, and the matched count returns to 0.
            Assert.True(Received("\nZ").FindMark(mark, 0, matched, out matched, out length));
            Assert.Equal(0, matched);
            Assert.Equal(1, length);
        }
    }
}
