/*
 * Holds one binary message: type, header, body and ID, plus the RawBytes and RawBody segments that
 * mark where a received message lies in the network buffer. BinaryProtocol fills the internal
 * fields directly when parsing and reads them when serializing. On a received message, setting ID
 * or MessageType also patches those bytes in the buffer. Body is built from RawBody on its first
 * read.
 */
using System;
using EVRARO.Network.Common;

namespace EVRARO.Network.Protocols
{
    /// <summary>
    /// 表示二进制数据的消息结构。
    /// </summary>
    public sealed class BinaryMessage : Message
    {
        /// <summary>
        /// 消息类型。
        /// </summary>
        internal byte type;
        /// <summary>
        /// 消息头。
        /// </summary>
        internal string header;
        /// <summary>
        /// 消息体。
        /// </summary>
        internal byte[] body;
        /// <summary>
        /// 消息 ID。
        /// </summary>
        internal long id = -1L;

        /// <summary>
        /// 消息体在网络缓冲区中的原始数据段。
        /// </summary>
        public BufferSegment RawBody;

        /// <summary>
        /// 初始化 BinaryMessage 类的新实例。
        /// </summary>
        /// <param name="header">Header。</param>
        /// <param name="body">Body。</param>
        public BinaryMessage(string header = null, byte[] body = null)
        {
            // A message built here has default raw segments and an id of -1, so Body returns this
            // array.
            this.header = header;
            this.body = body;
        }

        /// <summary>
        /// 获取或设置消息 ID。如果消息带有原始数据，则同时改写原始数据中的 ID。
        /// </summary>
        public long ID
        {
            get { return id; }
            set
            {
                // Returning early on an equal value avoids a needless write into the buffer.
                if (id == value)
                    return;

                id = value;

                if (!RawBytes.IsEmpty())
                {
                    // On a little-endian host, the swap followed by the low-byte-first loop writes
                    // big-endian bytes, the order BufferReader.ReadInt64 reads. For ID 1 this
                    // writes 00 00 00 00 00 00 00 01 at offsets 4 to 11.
                    long bits = value;
                    if (BitConverter.IsLittleEndian)
                        bits = Endian.SwapInt64(bits);

                    // ID 位于长度字段（4 个字节）之后。
                    for (int i = 0; i < 8; i++)
                        RawBytes.Buffer[RawBytes.Offset + 4 + i] = (byte)(bits >> (i * 8));
                }
            }
        }

        /// <summary>
        /// 获取或设置消息类型。如果消息带有原始数据，则同时改写原始数据中的类型。
        /// </summary>
        public byte MessageType
        {
            get { return type; }
            set
            {
                if (type == value)
                    return;

                type = value;

                // Byte 12 is TYPE, after the 4-byte length and the 8-byte ID.
                if (!RawBytes.IsEmpty())
                    RawBytes.Buffer[RawBytes.Offset + 4 + 8] = value;
            }
        }

        /// <summary>
        /// 获取或设置消息头。
        /// </summary>
        public string Header
        {
            get { return header; }
            set
            {
                // Unlike ID and MessageType, a header change is not written back into RawBytes.
                if (header == value)
                    return;

                header = value;
            }
        }

        /// <summary>
        /// 获取或设置消息体。首次读取时从原始数据段中复制出来。
        /// </summary>
        public byte[] Body
        {
            get
            {
                // body stays null until it is first read. BinaryProtocol clears it for each new
                // message, so the cache never carries over to the next one.
                if (body == null && !RawBody.IsEmpty())
                    body = RawBody.ToArray();

                return body;
            }
            set { body = value; }
        }

        /// <summary>
        /// 将该实例用字符串表示。
        /// </summary>
        /// <returns>消息头。</returns>
        public override string ToString()
        {
            // Returns the raw header field, which is null for a message created without one.
            return header;
        }
    }
}
