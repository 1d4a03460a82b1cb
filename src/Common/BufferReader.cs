/*
 * Reads primitive values from a range of an INetBuffer, most significant byte first, advancing a
 * position and shrinking a remaining count. A Reset overload sets the range, and the parameterless
 * Reset rewinds to its start. Fixed-size reads throw InvalidOperationException when too few bytes
 * remain, while ReadBytes into an array copies only what is left. BinaryProtocol depends on this
 * big-endian order matching what GetBytes writes.
 */
using System;
using System.Text;

namespace EVRARO.Network.Common
{
    /// <summary>
    /// 提供读取 INetBuffer 接口中的数据的功能。
    /// </summary>
    public sealed class BufferReader : IBufferReader
    {
        private const string NoEnoughSpace = "网络缓冲区没有足够的剩余空间来应对读取要求！";

        /// <summary>
        /// offset and count remember the range for Reset(). position is the absolute buffer index
        /// of the next read and rest the bytes still readable, so position + rest always equals
        /// offset + count.
        /// </summary>
        private INetBuffer buffer;
        private int offset;
        private int count;
        private int position;
        private int rest;

        /// <summary>
        /// 构造函数。
        /// </summary>
        public BufferReader() { }

        /// <summary>
        /// 构造函数。
        /// </summary>
        /// <param name="buffer">网络缓冲区。</param>
        /// <param name="offset">偏移。</param>
        /// <param name="count">读取数量。</param>
        public BufferReader(INetBuffer buffer, int offset, int count)
        {
            // Throws the same argument exceptions as Reset.
            Reset(buffer, offset, count);
        }

        /// <summary>
        /// 构造函数。
        /// </summary>
        /// <param name="buffer">网络缓冲区。</param>
        public BufferReader(INetBuffer buffer)
            : this(buffer, 0, (int)buffer.Count)
        {
        }

        public BufferReader(BufferSegment segment)
            : this(segment.Buffer, segment.Offset, segment.Count)
        {
        }

        /// <summary>
        /// 重置 Reader 的状态。
        /// </summary>
        /// <param name="buffer">网络缓冲区。</param>
        /// <param name="offset">偏移。</param>
        /// <param name="count">读取数量。</param>
        public void Reset(INetBuffer buffer, int offset, int count)
        {
            if (buffer == null)
                throw new ArgumentNullException("buffer");

            if (offset < 0)
                throw new ArgumentOutOfRangeException("offset");

            if (count < 0)
                throw new ArgumentOutOfRangeException("count");

            // This keeps offset + count within buffer.Count, so a read limited by rest never
            // indexes past the buffer.
            if (buffer.Count - offset < count)
                throw new ArgumentOutOfRangeException("buffer's Count, offset, count 三者关系不匹配！");

            this.buffer = buffer;
            this.offset = offset;
            this.count = count;
            // position is absolute and starts at offset, not at 0.
            position = offset;
            rest = count;
        }

        /// <summary>
        /// 获取可用数据的数量。
        /// </summary>
        public int AvailableCount { get { return rest; } }

        /// <summary>
        /// 重置 Reader 的状态。
        /// </summary>
        /// <param name="buffer">网络缓冲区。</param>
        public void Reset(INetBuffer buffer)
        {
            Reset(buffer, 0, (int)buffer.Count);
        }

        /// <summary>
        /// 重置 Reader 的状态。
        /// </summary>
        /// <param name="segment">数据段。</param>
        public void Reset(ref BufferSegment segment)
        {
            Reset(segment.Buffer, segment.Offset, segment.Count);
        }

        /// <summary>
        /// 重置 Reader 的状态。
        /// </summary>
        public void Reset()
        {
            // Before any Reset with a buffer, offset and count are 0, so this leaves nothing to
            // read.
            position = offset;
            rest = count;
        }

        /// <summary>
        /// 读取字节。
        /// </summary>
        /// <param name="buffer">目标缓冲区。</param>
        /// <param name="index">起始偏移。</param>
        /// <param name="count">读取数量。</param>
        /// <returns>成功读取的字节数量。</returns>
        public int ReadBytes(byte[] buffer, int index, int count)
        {
            if (count == 0)
                return 0;

            // Asking for more than rest copies only rest bytes and returns that smaller count
            // instead of throwing.
            count = Math.Min(rest, count);
            this.buffer.CopyTo(position, buffer, index, count);

            position += count;
            rest -= count;

            return count;
        }

        /// <summary>
        /// 读取字节。
        /// </summary>
        /// <param name="buffer">目标缓冲区。</param>
        /// <returns>成功读取的字节数量。</returns>
        public int ReadBytes(byte[] buffer)
        {
            return this.ReadBytes(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// 读取指定数量的字节。
        /// </summary>
        /// <param name="count">读取数量。</param>
        /// <returns>读取的字节数组。</returns>
        public byte[] ReadBytes(int count)
        {
            // Negative counts and a shortfall are refused with the same message.
            if (count < 0 || rest < count)
                throw new InvalidOperationException(NoEnoughSpace);
            if (count == 0)
                return new byte[0];

            byte[] buffer = new byte[count];
            this.ReadBytes(buffer, 0, count);
            return buffer;
        }

        /// <summary>
        /// 读取一个布尔值。
        /// </summary>
        public bool ReadBoolean()
        {
            if (rest < 1)
                throw new InvalidOperationException(NoEnoughSpace);

            // Any non-zero byte reads as true.
            bool ret = buffer[position] != 0x00;

            position += 1;
            rest -= 1;

            return ret;
        }

        /// <summary>
        /// 读取一个字节。
        /// </summary>
        public byte ReadByte()
        {
            if (rest < 1)
                throw new InvalidOperationException(NoEnoughSpace);

            byte ret = buffer[position];

            position += 1;
            rest -= 1;

            return ret;
        }

        /// <summary>
        /// 读取一个有符号字节。
        /// </summary>
        public sbyte ReadSByte()
        {
            // The cast reinterprets the bit pattern, so 0xFF becomes -1.
            return (sbyte)this.ReadByte();
        }

        /// <summary>
        /// 读取一个 16 位的有符号整型。
        /// </summary>
        public short ReadInt16()
        {
            if (rest < 2)
                throw new InvalidOperationException(NoEnoughSpace);

            // Big-endian: bytes 01 02 give 0x0102 = 258, and bytes FF FE give -2 after the cast to
            // short.
            short ret = (short)((buffer[position + 0] << 8) | buffer[position + 1]);

            position += 2;
            rest -= 2;

            return ret;
        }

        /// <summary>
        /// 读取一个 16 位的无符号整型。
        /// </summary>
        public ushort ReadUInt16()
        {
            if (rest < 2)
                throw new InvalidOperationException(NoEnoughSpace);

            ushort ret = (ushort)((buffer[position + 0] << 8) | buffer[position + 1]);

            position += 2;
            rest -= 2;

            return ret;
        }

        /// <summary>
        /// 读取一个 32 位的有符号整型。
        /// </summary>
        public int ReadInt32()
        {
            if (rest < 4)
                throw new InvalidOperationException(NoEnoughSpace);

            // Bytes 00 00 01 00 give 256. A first byte of 0x80 or more yields a negative int,
            // because the shift reaches the sign bit.
            int ret = (buffer[position + 0] << 24) | (buffer[position + 1] << 16) | (buffer[position + 2] << 8) | buffer[position + 3];

            position += 4;
            rest -= 4;

            return ret;
        }

        /// <summary>
        /// 读取一个 32 位的无符号整型。
        /// </summary>
        public uint ReadUInt32()
        {
            if (rest < 4)
                throw new InvalidOperationException(NoEnoughSpace);

            int ret = (buffer[position + 0] << 24) | (buffer[position + 1] << 16) | (buffer[position + 2] << 8) | buffer[position + 3];

            position += 4;
            rest -= 4;

            // Same bits as ReadInt32, reinterpreted as unsigned, so bytes FF FF FF FF give
            // 4294967295.
            return (uint)ret;
        }

        /// <summary>
        /// 读取一个 64 位的有符号整型。
        /// </summary>
        public long ReadInt64()
        {
            if (rest < 8)
                throw new InvalidOperationException(NoEnoughSpace);

            // Each half is built as 32 bits, and masking with 0xFFFFFFFF widens it to long without
            // sign extension.
            int val1 = (buffer[position + 0] << 24) | (buffer[position + 1] << 16) | (buffer[position + 2] << 8) | buffer[position + 3];
            long val2 = ((buffer[position + 4] << 24) | (buffer[position + 5] << 16) | (buffer[position + 6] << 8) | buffer[position + 7]) & 0xFFFFFFFF;
            // Example: bytes 00 00 00 01 80 00 00 00 give val1 1 and val2 0x80000000, so the
            // result is 0x0000000180000000 = 6442450944.
            long ret = val2 | ((val1 & 0xFFFFFFFF) << 32);

            position += 8;
            rest -= 8;

            return ret;
        }

        /// <summary>
        /// 读取一个 64 位的无符号整型。
        /// </summary>
        public ulong ReadUInt64()
        {
            if (rest < 8)
                throw new InvalidOperationException(NoEnoughSpace);

            int val1 = (buffer[position + 0] << 24) | (buffer[position + 1] << 16) | (buffer[position + 2] << 8) | buffer[position + 3];
            long val2 = ((buffer[position + 4] << 24) | (buffer[position + 5] << 16) | (buffer[position + 6] << 8) | buffer[position + 7]) & 0xFFFFFFFF;
            // Same assembly as ReadInt64, reinterpreted as unsigned.
            ulong ret = (ulong)(val2 | ((val1 & 0xFFFFFFFF) << 32));

            position += 8;
            rest -= 8;

            return ret;
        }

        /// <summary>
        /// 读取一个单精度浮点数。
        /// </summary>
        public unsafe float ReadSingle()
        {
            int value = this.ReadInt32();
            // Reinterprets the 4 bytes just read as an IEEE single without conversion, so the wire
            // holds the float's bit pattern in big-endian order.
            return *(float*)&value;
        }

        /// <summary>
        /// 读取一个双精度浮点数。
        /// </summary>
        public unsafe double ReadDouble()
        {
            long value = this.ReadInt64();
            // Reinterprets the 8 bytes just read as an IEEE double in the same way.
            return *(double*)&value;
        }

        /// <summary>
        /// 读取一个使用 UTF8 编码的字符串。
        /// </summary>
        public string ReadString()
        {
            // The prefix is a 2-byte big-endian count of UTF-8 bytes, so a string holds at most
            // 65535 bytes.
            ushort count = this.ReadUInt16();
            byte[] bytes = this.ReadBytes(count);

            // Always decodes as UTF-8, whatever Protocol.TextEncoding is set to.
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// 跳过指定数量的字节，从当前读取位置开始算起，即不读取指定数量的数据并返回。
        /// </summary>
        /// <param name="count">跳过数量。</param>
        public void Skip(int count)
        {
            // A count larger than rest throws. Otherwise position moves forward without reading
            // the buffer.
            if (rest < count)
                throw new InvalidOperationException(NoEnoughSpace);

            position += count;
            rest -= count;
        }
    }
}
