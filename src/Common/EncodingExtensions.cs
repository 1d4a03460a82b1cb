/*
 * Decodes a BufferSegment by copying its Count bytes out of the INetBuffer into a new array and
 * decoding that array in one call. It is BinaryProtocol's default header resolver and decodes each
 * CmdLineProtocol line.
 */
using System.Text;

namespace EVRARO.Network.Common
{
    /// <summary>
    /// 为编码相关类提供扩展方法。
    /// </summary>
    public static class EncodingExtensions
    {
        /// <summary>
        /// 将网络缓冲区中的数据通过一个编码器解码为字符串。
        /// </summary>
        /// <param name="encoding">编码器。</param>
        /// <param name="data">网络缓冲区中待解码的数据片段。</param>
        /// <returns>解码后的字符串结果。</returns>
        public static string GetString(this Encoding encoding, BufferSegment data)
        {
            byte[] bytes = new byte[data.Count];
            data.Buffer.CopyTo(data.Offset, bytes, 0, data.Count);
            return encoding.GetString(bytes);
        }
    }
}
