/*
 * Tests BinaryProtocol by building messages with GetBytes and feeding them back through Process
 * with Wire. The wire layout is a 4-byte big-endian total length, an 8-byte big-endian ID, a
 * one-byte MessageType, a one-byte header length, then the header and the body. The cases cover
 * chunked round trips, the exact bytes, malformed input reported through Error, a custom header
 * resolver, the need for initialized static settings, and edits to a received message that land in
 * the receive buffer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text;
using EVRARO.Network.Common;
using EVRARO.Network.Protocols;
using Xunit;

namespace EVRARO.Network.Tests
{
    public class BinaryProtocolTests
    {
        public BinaryProtocolTests()
        {
            Protocol<BinaryMessage>.InitializeTextEncoding(Encoding.UTF8);
            // The settings are static per message type, so each test sets them again; 100 is the
            // length limit that the oversized case below crosses.
            Protocol<BinaryMessage>.InitializeMessageMaxLength(100);
        }

        private static byte[] Bytes(params BinaryMessage[] messages)
        {
            var protocol = new BinaryProtocol();
            return messages.SelectMany(m => protocol.GetBytes(m)).ToArray();
        }

        private static (List<string> received, List<string> errors) Receive(BinaryProtocol protocol, byte[] data, int chunk)
        {
            // Each message becomes ID/MessageType/Header/body bytes joined by commas, with "null"
            // when no body arrived.
            return Wire.Collect(protocol, m => m.ID + "/" + m.MessageType + "/" + m.Header + "/" + (m.Body == null ? "null" : string.Join(",", m.Body)), data, chunk);
        }

        [Theory]
        [InlineData(1000)]
        [InlineData(3)]
        public void ReceivesMessagesFedWholeOrInChunks(int chunk)
        {
            // The IDs include a value above 32 bits and a negative one, and MessageType 255 checks
            // that the type is read as unsigned; the message sent without a body comes back with a
            // null Body.
            byte[] data = Bytes(
                new BinaryMessage("PING", new byte[] { 1, 2, 3 }) { ID = 7, MessageType = 2 },
                new BinaryMessage("BARE") { ID = 1L << 40, MessageType = 255 },
                new BinaryMessage("PONG", new byte[] { 9 }) { ID = -2, MessageType = 0 });

            var (received, errors) = Receive(new BinaryProtocol(), data, chunk);

            Assert.Empty(errors);
            Assert.Equal(new[] { "7/2/PING/1,2,3", "1099511627776/255/BARE/null", "-2/0/PONG/9" }, received);
        }

        [Fact]
        public void ReportsMalformedMessagesThroughError()
        {
            byte[] pastEnd = Bytes(new BinaryMessage("HEAD", new byte[2]));
            // Byte 13 is the header length; setting it to 10 makes the 4-byte header run past the
            // end of the 20-byte message.
            pastEnd[13] = 10;
            // Each case must give exactly one error and no message: 117 bytes against the limit of
            // 100, an empty header, a header past the end, and a header of only spaces.
            var cases = new[]
            {
                Bytes(new BinaryMessage("BIG", new byte[100])),
                Bytes(new BinaryMessage("")),
                pastEnd,
                Bytes(new BinaryMessage("  ")),
            };

            foreach (byte[] data in cases)
            {
                var (received, errors) = Receive(new BinaryProtocol(), data, data.Length);
                Assert.Empty(received);
                Assert.Single(errors);
            }
        }

        [Fact]
        public void UsesTheCustomHeaderResolver()
        {
            // The resolver turns the raw header segment into the Header string; "ABCDE" is 5
            // bytes, so it yields "LEN5".
            var protocol = new BinaryProtocol(segment => "LEN" + segment.Count);

            var (received, _) = Receive(protocol, Bytes(new BinaryMessage("ABCDE") { ID = 1 }), 64);

            Assert.Equal(new[] { "1/0/LEN5/null" }, received);
        }

        [Fact]
        public void RefusesToBuildBeforeTheSettingsAreInitialized()
        {
            // A fresh load of the library has its own, still unset, static settings.
            var context = new AssemblyLoadContext("unset", true);
            Type type = context.LoadFromAssemblyPath(typeof(BinaryProtocol).Assembly.Location).GetType(typeof(BinaryProtocol).FullName);

            // The resolver argument is null; the constructor throws a plain Exception, which
            // reflection wraps in TargetInvocationException.
            var error = Assert.Throws<TargetInvocationException>(() => Activator.CreateInstance(type, new object[] { null }));
            Assert.IsType<Exception>(error.InnerException);
            context.Unload();
        }

        [Fact]
        public void GetBytesWritesTheBigEndianLayout()
        {
            var protocol = new BinaryProtocol();
            var message = new BinaryMessage("PING", new byte[] { 0xA, 0xB }) { ID = 0x0102030405060708, MessageType = 9 };

            // The 20 counts every byte, including the length field itself: 4 + 8 + 1 + 1 + 4
            // header bytes + 2 body bytes.
            Assert.Equal(new byte[] { 0, 0, 0, 20, 1, 2, 3, 4, 5, 6, 7, 8, 9, 4, (byte)'P', (byte)'I', (byte)'N', (byte)'G', 0xA, 0xB }, protocol.GetBytes(message));

            message.Body = null;
            Assert.Equal(new byte[] { 0, 0, 0, 18, 1, 2, 3, 4, 5, 6, 7, 8, 9, 4, (byte)'P', (byte)'I', (byte)'N', (byte)'G' }, protocol.GetBytes(message));

            // 128 two-byte characters encode to 256 bytes, one more than the header length byte holds.
            Assert.Throws<InvalidOperationException>(() => protocol.GetBytes(new BinaryMessage(new string('é', 128))));
        }

        [Fact]
        public void PatchesAReceivedMessageInItsBuffer()
        {
            var protocol = new BinaryProtocol();
            var wire = new Wire();
            byte[] data = Bytes(new BinaryMessage("SET", new byte[] { 1, 2 }) { ID = 1, MessageType = 3 });
            byte[] body = null;
            protocol.MessageReceived += m =>
            {
                // Setting ID and MessageType writes them into the received bytes; Body is taken
                // from the buffer on its first read and then kept, so the later 0x66 does not show
                // in it.
                m.ID = 0x1112131415161718;
                m.MessageType = 0x20;
                wire.Buffer[m.RawBody.Offset] = 0x55;
                body = m.Body;
                wire.Buffer[m.RawBody.Offset] = 0x66;
                Assert.Same(body, m.Body);
            };

            wire.Receive(data, 0, data.Length);
            protocol.Process(wire.Buffer);

            // The message length, 4 + 8 + 1 + 1 + 3 + 2 = 19, stays unchanged; the new ID follows
            // big-endian, then the new type.
            Assert.Equal(new byte[] { 0, 0, 0, 19, 0x11, 0x12, 0x13, 0x14, 0x15, 0x16, 0x17, 0x18, 0x20 }, wire.Buffer.ToArray().Take(13));
            Assert.Equal(new byte[] { 0x55, 2 }, body);
        }
    }
}
