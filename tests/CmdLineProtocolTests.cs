/*
 * Tests CmdLineProtocol: a line ends with a terminator, CRLF unless set otherwise, and is split at
 * its first space into Header and Body. Lines come out whole however the bytes are chunked, and
 * bad lines are reported through Error.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using EVRARO.Network.Protocols;
using Xunit;

namespace EVRARO.Network.Tests
{
    public class CmdLineProtocolTests
    {
        public CmdLineProtocolTests()
        {
            Protocol<TextMessage>.InitializeTextEncoding(Encoding.ASCII);
            Protocol<TextMessage>.InitializeMessageMaxLength(20);
            // The terminator is static, so setting it here undoes the custom one that another test
            // sets.
            CmdLineProtocol.InitializeTerminator();
        }

        private static (List<string> received, List<string> errors) Receive(string text, int chunk)
        {
            return Wire.Collect(new CmdLineProtocol(), m => m.Header + "|" + (m.Body ?? "null"), Encoding.ASCII.GetBytes(text), chunk);
        }

        /// <summary>
        /// A chunk size of 1 splits even the two terminator bytes across calls.
        /// </summary>
        [Theory]
        [InlineData(1000)]
        [InlineData(4)]
        [InlineData(1)]
        public void ReceivesLinesWithoutTheirTerminator(int chunk)
        {
            var (received, errors) = Receive("PING\r\nSET a b\r\nQUIT\r\n", chunk);

            Assert.Empty(errors);
            Assert.Equal(new[] { "PING|null", "SET|a b", "QUIT|null" }, received);
        }

        [Fact]
        public void ReceivesLinesEndedByACustomTerminator()
        {
            CmdLineProtocol.InitializeTerminator("\n");

            var (received, _) = Receive("A x\r\nB\n", 3);

            // With "\n" as the terminator, the \r before it stays in the body.
            Assert.Equal(new[] { "A|x\r", "B|null" }, received);
        }

        /// <summary>
        /// The cases are a 22-byte line over the limit of 20, 23 bytes with no terminator, an empty
        /// line, and a line that starts with a space; none delivers a message, not even the PING
        /// after the empty line.
        /// </summary>
        [Theory]
        [InlineData("SET 0123456789abcdef\r\n")]
        [InlineData("SET 0123456789abcdefghi")]
        [InlineData("\r\nPING\r\n")]
        [InlineData(" PING\r\n")]
        public void ReportsBadLinesThroughError(string text)
        {
            var (received, errors) = Receive(text, 1000);

            Assert.Empty(received);
            Assert.Single(errors);
        }

        [Fact]
        public void ResetForgetsAHalfMatchedTerminator()
        {
            var protocol = new CmdLineProtocol();
            var errors = new List<string>();
            protocol.Error += errors.Add;
            var wire = new Wire();
            wire.Receive(Encoding.ASCII.GetBytes("AB\r"), 0, 3);
            // Process returns 3 because none of "AB\r" forms a finished line.
            Assert.Equal(3, protocol.Process(wire.Buffer));

            protocol.Reset();
            wire = new Wire();
            wire.Receive(new[] { (byte)'\n' }, 0, 1);

            // After Reset, the lone "\n" no longer completes the earlier "\r", so it is kept as an
            // unfinished byte and raises no error.
            Assert.Equal(1, protocol.Process(wire.Buffer));
            Assert.Empty(errors);
        }

        [Fact]
        public void GetBytesWritesWhatProcessReadsBack()
        {
            var protocol = new CmdLineProtocol();
            byte[] withBody = protocol.GetBytes(new TextMessage("GET", "x y"));
            byte[] bare = protocol.GetBytes(new TextMessage("PING"));

            Assert.Equal("GET x y\r\n", Encoding.ASCII.GetString(withBody));
            Assert.Equal("PING\r\n", Encoding.ASCII.GetString(bare));
            var (received, _) = Receive(Encoding.ASCII.GetString(withBody.Concat(bare).ToArray()), 1000);
            Assert.Equal(new[] { "GET|x y", "PING|null" }, received);
        }
    }
}
