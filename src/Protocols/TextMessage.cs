namespace EVRARO.Network.Protocols
{
    /// <summary>
    /// 表示文本数据的消息结构。
    /// </summary>
    public sealed class TextMessage : Message<string, string>
    {
        /// <summary>
        /// 初始化 TextMessage 类的新实例。
        /// </summary>
        /// <param name="header">Header。</param>
        /// <param name="body">Body。</param>
        public TextMessage(string header = null, string body = null)
            : base(header, body)
        {
        }
    }
}
