using EVRARO.Network.Common;

namespace EVRARO.Network.Protocols
{
    /// <summary>
    /// 表示能够通过协议进行网络传输的对象的基类。
    /// </summary>
    public abstract class Message
    {
        /// <summary>
        /// 构造方法。
        /// </summary>
        protected Message() { }

        /// <summary>
        /// 消息的原始数据段。
        /// </summary>
        public BufferSegment RawBytes;
        /// <summary>
        /// 用户自定义对象。
        /// </summary>
        public object Tag;
    }
}
