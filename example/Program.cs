/*
 * The library's one example: reads command lines from standard input the way a socket server's
 * receive loop feeds CmdLineProtocol, and prints each command's header and body on a line.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using EVRARO.Network.Common;
using EVRARO.Network.Protocols;

namespace EVRARO.Network.Example
{
    internal static class Program
    {
        private static void Main()
        {
            Protocol<TextMessage>.InitializeTextEncoding(Encoding.UTF8);
            Protocol<TextMessage>.InitializeMessageMaxLength(1024);
            CmdLineProtocol.InitializeTerminator();

            var protocol = new CmdLineProtocol();
            protocol.MessageReceived += message => Console.WriteLine("{0} | {1}", message.Header, message.Body ?? "(no body)");
            protocol.Error += error => Console.Error.WriteLine(error);

            // The SocketAsyncEventArgs buffer is where a socket would receive; SlicedBuffer holds it.
            var e = new SocketAsyncEventArgs();
            e.SetBuffer(new byte[4096], 0, 4096);
            var buffer = new SlicedBuffer(e);

            using (Stream input = Console.OpenStandardInput())
            {
                int received;
                // Small reads stand for the chunks a socket hands over, so lines arrive in pieces.
                while ((received = input.Read(e.Buffer, e.Offset, Math.Min(e.Count, 8))) > 0)
                {
                    buffer.WriteFrom(e.Buffer, e.Offset, received);
                    // Process reports how many bytes of an unfinished line are left; keep them.
                    buffer.Reset(protocol.Process(buffer));
                }
            }
        }
    }
}
