/*
 * Generic base for messages whose header and body have fixed types. TextMessage uses strings for
 * both, and CmdLineProtocol writes Header and Body directly because they are public fields.
 */
using EVRARO.Network.Common;

namespace EVRARO.Network.Protocols
{
    /// <summary>
    /// 常规消息结构。
    /// </summary>
    public abstract class Message<THeader, TBody> : Message
    {
        /// <summary>
        /// Header。
        /// </summary>
        public THeader Header;
        /// <summary>
        /// Body。
        /// </summary>
        public TBody Body;

        /// <summary>
        /// 初始化 Message 类的新实例。
        /// </summary>
        /// <param name="header">Header。</param>
        /// <param name="body">Body。</param>
        public Message(THeader header = default(THeader), TBody body = default(TBody))
        {
            Header = header;
            Body = body;
        }

        /// <summary>
        /// 将该实例用字符串表示。
        /// </summary>
        /// <returns>表示该实例的字符串，即 Header 的字符串形式。</returns>
        public override string ToString()
        {
            // A null Header, the default when none is passed in, gives an empty string.
            return Header == null ? string.Empty : Header.ToString();
        }
    }
}
