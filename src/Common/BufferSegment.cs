namespace EVRARO.Network.Common
{
    /// <summary>
    /// 表示网络缓冲区中的一个数据段。默认值表示“没有数据段”。
    /// </summary>
    public struct BufferSegment
    {
        /// <summary>
        /// 数据段所在的网络缓冲区。
        /// </summary>
        public readonly INetBuffer Buffer;
        /// <summary>
        /// 数据段在缓冲区中的偏移。
        /// </summary>
        public readonly int Offset;
        /// <summary>
        /// 数据段的字节数量。
        /// </summary>
        public readonly int Count;

        /// <summary>
        /// 初始化 BufferSegment 结构的新实例。
        /// </summary>
        /// <param name="buffer">网络缓冲区。</param>
        /// <param name="offset">偏移。</param>
        /// <param name="count">字节数量。</param>
        public BufferSegment(INetBuffer buffer, int offset, int count)
        {
            this.Buffer = buffer;
            this.Offset = offset;
            this.Count = count;
        }

        /// <summary>
        /// 判断该数据段是否为空（没有缓冲区或没有字节）。
        /// </summary>
        public bool IsEmpty()
        {
            return this.Buffer == null || this.Count == 0;
        }

        /// <summary>
        /// 把数据段中的字节复制到一个新数组中并返回。
        /// </summary>
        public byte[] ToArray()
        {
            byte[] array = new byte[this.Count];
            if (this.Count > 0)
            {
                this.Buffer.CopyTo(this.Offset, array, 0, this.Count);
            }
            return array;
        }
    }
}
