/*
 * Finds the next terminator in a network buffer and returns the bytes from the offset through the
 * end of the terminator. Matched keeps how many terminator bytes were matched at the end of the
 * last failed scan.
 */
using EVRARO.Network.Common;

namespace EVRARO.Network.Protocols
{
    /// <summary>
    /// 提供终结符过滤器。
    /// </summary>
    public class TerminatorReceiveFilter : IReceiveFilter
    {
        /// <summary>
        /// Terminator.
        /// </summary>
        public byte[] Mark { get; protected set; }
        /// <summary>
        /// 匹配终结符进程。
        /// </summary>
        public int Matched;

        /// <summary>
        /// 初始化 TerminatorReceiveFilter 类的新实例。
        /// </summary>
        /// <param name="terminator">终结符。</param>
        public TerminatorReceiveFilter(byte[] terminator)
        {
            Mark = terminator;
            Matched = 0;
        }

        /// <summary>
        /// State and Matched change on every call, so one instance serves one stream.
        /// </summary>
        public BufferSegment Filter(INetBuffer buffer, int offset, out int rest)
        {
            rest = 0;
            int nonMatched;
            // Matched is both input and output: it supplies the starting match progress and
            // receives the new progress, which is 0 after a find.
            if (buffer.FindMark(Mark, offset, Matched, out Matched, out nonMatched))
            {
                // nonMatched is the segment length including the terminator, so rest is what
                // follows it. With 10 bytes, offset 0 and "AB\r\n" at the start, the segment is 4
                // bytes and rest is 6.
                rest = (int)buffer.Count - nonMatched - offset;
                State = FilterState.Completed;
                return new BufferSegment(buffer, offset, nonMatched);
            }
            else
            {
                // On a miss, rest is every byte from offset and no segment is returned.
                rest = (int)buffer.Count - offset;
                State = FilterState.Partial;
                return default(BufferSegment);
            }
        }

        public FilterState State { get; protected set; }

        public void Reset()
        {
            // Clearing Matched keeps a half-matched terminator from carrying over into a new
            // stream.
            State = FilterState.None;
            Matched = 0;
        }
    }
}
