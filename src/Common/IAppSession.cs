/*
 * The contract for one network session, typed by its protocol and message. It is started with
 * Start, sends messages or raw bytes through the SendAsync overloads, and ends with Close and a
 * CloseReason. It reports through the Started, Closed and MessageReceived events, and Tag carries
 * any caller data.
 */
using System;
using System.Net;

using EVRARO.Network.Protocols;

namespace EVRARO.Network.Common
{
    public interface IAppSession<TProtocol, TMessage>
        where TProtocol : Protocol<TMessage>
        where TMessage : Message
    {
        int ID { get; }

        IPEndPoint LocalEndPoint { get; }

        IPEndPoint RemoteEndPoint { get; }

        bool Connected { get; }

        DateTime StartedTime { get; }

        DateTime LastActiveTime { get; set; }

        bool Active { get; }

        /// <summary>
        /// 会话的自定义数据
        /// </summary>
        object Tag { get; set; }

        TProtocol Protocol { get; }

        bool SendAsync(TMessage message, bool fromRaws = true);

        bool SendAsync(byte[] data);

        bool SendAsync(byte[] data, int offset, int count);

        void Start();

        void Close(CloseReason reason);

        event Action<IAppSession<TProtocol, TMessage>> Started;

        event Action<IAppSession<TProtocol, TMessage>, CloseReason> Closed;

        event MessageHandler<TProtocol, TMessage> MessageReceived;

    }

    /// <summary>
    /// The handler type of MessageReceived. It receives the session along with the message, so one
    /// handler can serve many sessions and reply on the right one.
    /// </summary>
    public delegate void MessageHandler<TProtocol, TMessage>(IAppSession<TProtocol, TMessage> session, TMessage message)
        where TProtocol : Protocol<TMessage>
        where TMessage : Message;
}
