using System;
using System.Collections.Generic;
using System.Net.Sockets;
using EVRARO.Network.Common;
using EVRARO.Network.Protocols;

namespace EVRARO.Network.Tests
{
    /// <summary>
    /// Plays the socket server that calls the library: bytes land in the SocketAsyncEventArgs
    /// buffer at its offset, WriteFrom registers them, Process runs and Reset(rest) keeps the tail.
    /// </summary>
    internal sealed class Wire
    {
        public readonly SocketAsyncEventArgs Args = new SocketAsyncEventArgs();
        public readonly SlicedBuffer Buffer;

        public Wire(int capacity = 512)
        {
            Args.SetBuffer(new byte[capacity], 0, capacity);
            Buffer = new SlicedBuffer(Args);
        }

        public void Receive(byte[] data, int index, int count)
        {
            Array.Copy(data, index, Args.Buffer, Args.Offset, count);
            Buffer.WriteFrom(Args.Buffer, Args.Offset, count);
        }

        public void Feed<T>(Protocol<T> protocol, byte[] data, int chunk) where T : Message
        {
            for (int i = 0; i < data.Length; i += chunk)
            {
                Receive(data, i, Math.Min(chunk, data.Length - i));
                Buffer.Reset(protocol.Process(Buffer));
            }
        }

        /// <summary>
        /// Feeds data to the protocol and collects each message, as format writes it, and each error.
        /// </summary>
        public static (List<string> received, List<string> errors) Collect<T>(Protocol<T> protocol, Func<T, string> format, byte[] data, int chunk) where T : Message
        {
            var received = new List<string>();
            var errors = new List<string>();
            protocol.MessageReceived += m => received.Add(format(m));
            protocol.Error += errors.Add;
            new Wire().Feed(protocol, data, chunk);
            return (received, errors);
        }
    }
}
