/*
 * Defines the contract the protocols rely on. Filter cuts one unit from a buffer at an offset,
 * reports the bytes after it through rest, and sets State to Completed or Partial. Reset returns
 * State to None. LengthReceiveFilter and TerminatorReceiveFilter implement it.
 */
using EVRARO.Network.Common;

namespace EVRARO.Network.Protocols
{
    /// <summary>
    /// 表示接收数据过滤器的状态。
    /// </summary>
    public enum FilterState : byte
    {
        /// <summary>
        /// None is the enum's default value, so a filter starts in this state and both filters
        /// return to it on Reset. The protocols act only on Partial and Completed.
        /// </summary>
        None,
        /// <summary>
        /// 表示当前过滤器的状态是“部分完成”。
        /// </summary>
        Partial,
        /// <summary>
        /// 表示当前过滤器的状态是“完成”。
        /// </summary>
        Completed,
    }

    /// <summary>
    /// 提供接收数据过滤器支持。这种过滤器可以用于实现传输数据的完整性验证、数据安全性验证等特性的一个或多个特性，过滤
    /// 器实例的状态随着过滤操作的改变而改变，当过滤器完成某个目标数据段的过滤（依照过滤器实例的类实现的过滤器的要求
    /// 而完成过滤的目标，可以是完整的字符串（当字符串中包含子字符串 CR、LF 或 CR+LF 时表示完成了一个字符串的过滤）或
    /// 大小固定的二进制数据）时将自动改变自己的状态到 FilterState.Completed，否则表示“部分完成”，即当删除
    /// 流量攻击或网络流量产生粘性时，可能会出现这种“部分”状态。另外，此时应该把自己的状态转置为 FilterState.None。
    /// </summary>
    public interface IReceiveFilter
    {
        /// <summary>
        /// 从网络数据中过滤出有用的数据，并返回所有的符合要求的数据段。
        /// </summary>
        /// <param name="buffer">网络缓冲区</param>
        /// <param name="offset">开始过滤的偏移。</param>
        /// <param name="rest">除了被过滤的数据后剩余的字节数。</param>
        /// <returns>过滤后的字节段。</returns>
        BufferSegment Filter(INetBuffer buffer, int offset, out int rest);

        /// <summary>
        /// 获取过滤器的状态。
        /// </summary>
        FilterState State { get; }

        /// <summary>
        /// 重置过滤器的状态。
        /// </summary>
        void Reset();
    }
}
