/*
 * Base class for the protocols. It declares Process, GetBytes and Reset, holds the static text
 * encoding and the maximum message length, and exposes MessageReceived and Error events that
 * subclasses raise through OnMessageReceived and OnError. The static fields belong to the generic
 * class, so each closed type, such as Protocol<BinaryMessage> and Protocol<TextMessage>, has its
 * own copies and must be initialized separately.
 */
using System;
using System.Text;
using EVRARO.Network.Common;

namespace EVRARO.Network.Protocols
{
    /// <summary>
    /// 提供应用层协议支持的抽象基类。
    /// </summary>
    public abstract class Protocol<TMessage> where TMessage : Message
    {
        /// <summary>
        /// Both stay at null and 0 until the Initialize methods run, and the subclass constructors
        /// refuse to run in that state.
        /// </summary>
        private static Encoding textEncoding;
        private static int messageMaxLength;

        /// <summary>
        /// 处理网络数据。
        /// </summary>
        /// <param name="buffer">包含要进行处理的 INetBuffer 接口对象。</param>
        /// <returns>剩余的字节数量。返回 0 表示协议刚好完整处理了一条数据报文（从 buffer 偏移 0 开始处理，该返回值依旧为 0）；
        /// 返回大于 0 表示协议暂未完整地处理完一条数据报文，但是有必要从当前偏移开始告知网络系统接下来至少需要接收的字节数量以保证协议接下来有可能处理这个后面的不完整的数据报文；
        /// 特别说明：当返回值等于 0（且保证 state 等于 ProtocolState.None）时，此次与其它返回值含义略有不同，它表示最方便接下来调用的字节数量，这个值的确定是根据软件开发人员提供的假设完整数据报文的大小来确定的。
        /// </returns>
        public abstract int Process(INetBuffer buffer);

        /// <summary>
        /// 获取字节数组，该数组包含符合应用层协议规定的消息格式的网络数据。
        /// </summary>
        /// <param name="message">消息实例。</param>
        /// <returns>字节数组。</returns>
        public abstract byte[] GetBytes(TMessage message);

        /// <summary>
        /// 重置协议的状态到初始状态。
        /// </summary>
        public abstract void Reset();

        /// <summary>
        /// 获取当前系统的文本编码格式。
        /// </summary>
        public static Encoding TextEncoding { get { return textEncoding; } }
        /// <summary>
        /// 获取系统允许的最长消息的最大字节数量。
        /// </summary>
        public static int MessageMaxLength { get { return messageMaxLength; } }

        /// <summary>
        /// 初始化本系统的默认文本编码格式。
        /// </summary>
        /// <param name="encoding">文本编码方式。</param>
        public static void InitializeTextEncoding(Encoding encoding)
        {
            if (encoding == null)
                throw new ArgumentNullException("encoding");
            textEncoding = encoding;
        }

        /// <summary>
        /// Zero and negative values are rejected with an exception. The protocols compare
        /// TOTAL_LEN, or a line's length, against this limit.
        /// </summary>
        public static void InitializeMessageMaxLength(int maxLength)
        {
            if (maxLength <= 0)
                throw new ArgumentNullException("maxLength");
            messageMaxLength = maxLength;
        }

        public event Action<TMessage> MessageReceived; // 表示一条完整的消息接收完毕。
        public event Action<string> Error; // 表示通信过程中发生了错误。

        /// <summary>
        /// Handlers run synchronously inside Process. With no subscriber, the message is simply
        /// dropped.
        /// </summary>
        protected virtual void OnMessageReceived(TMessage message)
        {
            if (MessageReceived != null)
                MessageReceived(message);
        }

        /// <summary>
        /// Errors are reported only through this event and never thrown, so with no subscriber they
        /// pass silently.
        /// </summary>
        protected virtual void OnError(string error)
        {
            if (Error != null)
                Error(error);
        }
    }
}
