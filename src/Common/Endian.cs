using System.Buffers.Binary;

namespace EVRARO.Network.Common
{
    /// <summary>
    /// 提供字节序转换的功能。
    /// </summary>
    public static class Endian
    {
        /// <summary>
        /// 反转 32 位整数的字节序。
        /// </summary>
        public static int SwapInt32(int value)
        {
            return BinaryPrimitives.ReverseEndianness(value);
        }

        /// <summary>
        /// 反转 64 位整数的字节序。
        /// </summary>
        public static long SwapInt64(long value)
        {
            return BinaryPrimitives.ReverseEndianness(value);
        }
    }
}
