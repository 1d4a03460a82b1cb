using System;

namespace EVRARO.Network.Common
{
    /// <summary>
    /// 为字节数组提供复制的扩展方法。
    /// </summary>
    public static class CopyExtensions
    {
        /// <summary>
        /// 复制字节数组中的一段数据到另一个字节数组中，源和目标可以是同一个数组且允许重叠。
        /// </summary>
        /// <param name="source">源数组。</param>
        /// <param name="sourceIndex">源数组中的起始偏移。</param>
        /// <param name="destination">目标数组。</param>
        /// <param name="destinationIndex">目标数组中的起始偏移。</param>
        /// <param name="count">复制的字节数量。</param>
        public static void FastCopy(this byte[] source, int sourceIndex, byte[] destination, int destinationIndex, int count)
        {
            Buffer.BlockCopy(source, sourceIndex, destination, destinationIndex, count);
        }
    }
}
