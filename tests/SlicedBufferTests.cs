using System;
using System.Linq;
using System.Text;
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

            buffer.Reset(3);
            Assert.Equal("fgh", Encoding.ASCII.GetString(buffer.ToArray()));
            Assert.Equal(3, wire.Args.Offset);
            Assert.Equal(13, wire.Args.Count);

            wire.Receive(Encoding.ASCII.GetBytes("ij"), 0, 2);
            Assert.Equal((byte)'j', buffer[4]);
            Assert.Equal("fghij", Encoding.ASCII.GetString(buffer.ToArray()));
            Assert.Equal("ghij", new string(buffer.Skip(1).Select(b => (char)b).ToArray()));

            var copy = new byte[4];
            Assert.Equal(2, buffer.CopyTo(3, copy, 1, 3));
            Assert.Equal(new byte[] { 0, (byte)'i', (byte)'j', 0 }, copy);

            var taken = new byte[2];
            buffer.Take(taken, 0, 2);
            Assert.Equal("fg", Encoding.ASCII.GetString(taken));
            Assert.Equal("hij", Encoding.ASCII.GetString(buffer.ToArray()));

            buffer.Reset(0);
            Assert.Equal(0u, buffer.Count);
            Assert.Equal(0, wire.Args.Offset);
            Assert.Equal(16, wire.Args.Count);
        }
    }
}
