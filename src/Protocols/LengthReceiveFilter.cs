/*
 * Cuts a fixed number of bytes from a network buffer at a given offset and records in State
 * whether enough bytes were there. BinaryProtocol uses it with a length of 4 to pull out each
 * length prefix.
 */
using EVRARO.Network.Common;

namespace EVRARO.Network.Protocols
{
    /// <summary>
    /// 用于解决粘包等问题的标准的固定长度的过滤器。
    /// </summary>
    public class LengthReceiveFilter : IReceiveFilter
    {
        /// <summary>
        /// Length.
        /// </summary>
        public int Length;

        /// <summary>
        /// 初始化 LengthReceiveFilter 类的新实例。
        /// </summary>
        /// <param name="length">要过滤的固定长度。</param>
        public LengthReceiveFilter(int length = 0)
        {
            Length = length;
        }

        /// <summary>
        /// 从缓冲区内获取长度为 Length 的数据段。
        /// </summary>
        /// <param name="buffer">网络缓冲区。</param>
        /// <param name="offset">开始过滤的偏移。</param>
        /// <param name="rest">剩余的字节数。</param>
        /// <returns>过滤后的字节段。</returns>
        public BufferSegment Filter(INetBuffer buffer, int offset, out int rest)
        {
            // Example with Length 4 and a 10-byte buffer: offset 3 leaves 7 bytes, giving a
            // segment over bytes 3 to 6 and rest 3. Offset 8 leaves 2 bytes, giving Partial and
            // rest 2.
            int length = (int)buffer.Count - offset;

            if (length < Length)
            {
                rest = length;
                State = FilterState.Partial;
                return default(BufferSegment);
            }

            // On Completed, rest counts only the bytes after the cut segment. On Partial, it
            // counts every byte left.
            rest = length - Length;
            State = FilterState.Completed;
            return new BufferSegment(buffer, offset, Length);
        }

        /// <summary>
        /// 获取过滤器的状态。过滤器的状态首先由自定义的过滤器类实例通过调用该类的 Filter 方法来改变。
        /// </summary>
        public FilterState State { get; protected set; }

        /// <summary>
        /// 重置过滤器到最初的状态。
        /// </summary>
        public void Reset()
        {
            // Only State is reset, and Length is kept.
            State = FilterState.None;
        }
    }
}
