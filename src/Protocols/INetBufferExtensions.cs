/*
 * Searches an INetBuffer for a byte sequence, carrying partial match progress from one call to the
 * next.
 */
using EVRARO.Network.Common;

namespace EVRARO.Network.Protocols
{
    /// <summary>
    /// 为 INetBuffer 接口提供扩展功能。
    /// </summary>
    public static class INetBufferExtensions
    {
        /// <summary>
        /// Scans from offset, comparing each byte with mark[matched]; a mismatch retests that byte
        /// against mark[0]. On success, parsedLength counts bytes from offset through the last
        /// mark byte: for mark CR LF over "AB\r\n" from offset 0, the matches at indexes 2 and 3
        /// return true with parsedLength 4. On failure, currMatched keeps the progress reached at
        /// the end of the buffer and parsedLength is every byte scanned. prevMatched must be below
        /// mark.Length.
        /// </summary>
        public static bool FindMark(this INetBuffer buffer, byte[] mark, int offset, int prevMatched, out int currMatched, out int parsedLength)
        {
            int matched = prevMatched, i;
            for (i = offset; i < buffer.Count; i++)
            {
                if (buffer[i] != mark[matched])
                {
                    matched = buffer[i] == mark[0] ? 1 : 0;
                    continue;
                }
                matched++;
                if (matched == mark.Length)
                {
                    currMatched = 0;
                    parsedLength = i + 1 - offset;
                    return true;
                }
            }
            currMatched = matched;
            parsedLength = i - offset;
            return false;
        }
    }
}
