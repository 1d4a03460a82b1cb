/*
 * Splits a byte stream into binary messages and turns messages back into bytes. Process uses a
 * 4-byte LengthReceiveFilter to find each message's big-endian total length and waits until that
 * many bytes are present. ParseMessage then reads the ID, type and header length through the
 * shared BufferReader, fills the single reused BinaryMessage and raises MessageReceived. GetBytes
 * writes the same layout in the other direction. The static TextEncoding and MessageMaxLength must
 * be set on Protocol<BinaryMessage> before an instance is built, and the reader and message
 * instance are state shared by every call on one object.
 */
using System;
using System.Linq;
using System.Text;
using EVRARO.Network.Common;

namespace EVRARO.Network.Protocols
{
    /// <summary>
    /// 表示某种应用层协议，该协议中的文本字段采用协议类提供的编码格式进行编码的。该协议的消息结构如下。
    /// 
    /// TOTAL_LEN: 整个消息的长度（含该字段），二进制方式存储。
    /// ID       : 消息 ID，二进制方式存储。
    /// TYPE     : 消息类型，二进制方式存储。
    /// MSG_LEN  : 消息头的长度。
    /// MSG      : 消息头，含义由应用层协议来解释。
    /// BODY     : 消息体，可以没有。
    /// 
    /// ---------------------------------
    /// TOTAL_LEN | 32bit signed integer | 这三个字段构成了消息头
    /// ID        | 64bit signed integer |
    /// TYPE      | 8bit  unsigned integer |
    /// ---------------------------------
    /// MSG_LEN   | 8bit unsigned integer  |
    /// ---------------------------------
    /// MSG       | ......               |
    /// ---------------------------------
    /// BODY      | ......               |
    /// ---------------------------------
    /// 
    /// 上表中，TOTAL_LEN 计算的是整个消息的长度，包含 TOTAL_LEN 这个字段本身。
    /// </summary>
    public sealed class BinaryProtocol : Protocol<BinaryMessage>
    {
        /// <summary>
        /// Message 前 4 个字节表示消息的长度（32 位的带符号整型）。
        /// </summary>
        private const int TotalLengthSize = 4;
        /// <summary>
        /// 消息 ID 所占用的字节长度。
        /// </summary>
        private const int IDLength = 8;
        /// <summary>
        /// 消息类型所占用的字节长度。
        /// </summary>
        private const int MessageTypeLength = 1;
        /// <summary>
        /// 表示 Header 的字符串的长度所占用的字节数。
        /// </summary>
        private const int HeaderLengthSize = 1;

        /// <summary>
        /// 长度过滤器。
        /// </summary>
        private LengthReceiveFilter lengthFilter;
        /// <summary>
        /// header 解析器。
        /// </summary>
        private Func<BufferSegment, string> resolver;
        /// <summary>
        /// 要解析的 Buffer Reader。
        /// </summary>
        private BufferReader reader;
        /// <summary>
        /// 用于复用的 BinaryMessage 实例。
        /// </summary>
        private BinaryMessage message;

        /// <summary>
        /// 初始化 BinaryProtocol 类的新实例。允许使用不同的方式来解析 Header。
        /// </summary>
        public BinaryProtocol(Func<BufferSegment, string> headerResolver = null)
        {
            // The settings are static on Protocol<BinaryMessage>, so InitializeTextEncoding and
            // InitializeMessageMaxLength must already have run for that closed type, or
            // construction fails here.
            if (TextEncoding == null || MessageMaxLength <= 0)
                throw new Exception("未正确初始化协议！");

            // The default resolver decodes the header bytes with TextEncoding through the
            // BufferSegment extension. A custom resolver may return null or text that starts with
            // whitespace, and ParseMessage then rejects the message.
            if (headerResolver == null)
                resolver = (segment) => TextEncoding.GetString(segment);
            else
                resolver = headerResolver;

            // Only 4 bytes are cut here, just enough for TOTAL_LEN. The rest of the message is
            // sliced later, once its length is known.
            lengthFilter = new LengthReceiveFilter(TotalLengthSize);
            // One reader is reset onto each segment in turn, so GetLength and ParseMessage must
            // never interleave.
            reader = new BufferReader();
            // Every received message is delivered in this same instance, so a MessageReceived
            // handler that keeps it will see its fields replaced by the next message.
            message = new BinaryMessage();
        }

        /// <summary>
        /// 处理网络数据。
        /// </summary>
        /// <param name="buffer">包含要进行处理的 INetBuffer 接口对象。</param>
        /// <returns>剩余的字节数量。返回 0 表示协议刚好完整处理了一条数据报文（从 buffer 偏移 0 开始处理，该返回值依旧为 0）；
        /// 返回大于 0 表示协议暂未完整地处理完一条数据报文，但是有必要从当前偏移开始告知网络系统接下来至少需要接收的字节数量以保证协议接下来有可能处理这个后面的不完整的数据报文；
        /// 特别说明：当返回值等于 0（且保证 state 等于 ProtocolState.None）时，此次与其它返回值含义略有不同，它表示最方便接下来调用的字节数量，这个值的确定是根据软件开发人员提供的假设完整数据报文的大小来确定的。
        /// </returns>
        public override int Process(INetBuffer buffer)
        {
            // offset is relative to the start of buffer and advances by one whole message per
            // pass. rest is the value handed back to the caller.
            int offset = 0;
            int rest;
            while (true)
            {
                // Step 1: Filter total length.
                BufferSegment segment = lengthFilter.Filter(buffer, offset, out rest);

                // Fewer than 4 bytes remain after offset, and the filter has already set rest to
                // that count. It is 0 when the buffer ended exactly on a message boundary.
                if (lengthFilter.State == FilterState.Partial) // 数据不够，不能完成过滤器包含的协议所规定的工作。
                {
                    break;
                }
                else if (lengthFilter.State == FilterState.Completed) // 完成了协议规定的工作，此时需要解析 segment 片段中的数据。
                {
                    // 需要单独处理这种情况：即 lengthFilter 已经获得一条消息，但是 rest 占用的空间为 0，即 buffer 恰巧
                    // 最后刚好处理完一条消息。这种情况下，需要至少给出 4 个字节空间接收下一条消息的长度。
                    if (rest == 0)
                    {
                        // 这里处理会导致过滤器实例处于繁忙状态（即刚好处理完了一条消息的状态），必须在下一轮读
                        // 完毕之前闲置该过滤器！
                        rest = TotalLengthSize;
                        // Exactly 4 bytes remain after offset, because the filter's rest counts
                        // only what follows the length field.
                        break;
                    }

                    // Decodes TOTAL_LEN with the most significant byte first, so bytes 00 00 00 15
                    // give 21. The value includes these 4 bytes.
                    int length = GetLength(ref segment);

                    // This is checked before waiting for the body, so an oversized length stops
                    // processing at once. rest still holds the filter's count here.
                    if (length > MessageMaxLength)
                    {
                        OnError(string.Format("接收到一个长度为 {0} bytes 的消息，但允许的消息最大长度为 {1} bytes！", length, MessageMaxLength));
                        break;
                    }

                    // A negative length read from a corrupt prefix also ends up here. The fixed
                    // part is 14 bytes, so a message must carry at least one header byte. A
                    // 14-byte message, which GetBytes produces for an empty header, is rejected.
                    if (length <= TotalLengthSize + IDLength + MessageTypeLength + HeaderLengthSize)
                    {
                        OnError(string.Format("接收到的消息不是有效的消息。消息的长度至少为 {0} bytes 或消息格式不正确！", TotalLengthSize + IDLength + MessageTypeLength));
                        break;
                    }

                    // rest is recomputed from offset rather than taken from the filter, so it
                    // includes the 4 length bytes and can be compared directly with TOTAL_LEN.
                    rest = (int)buffer.Count - offset; // 计算出 buffer 中还剩下的未处理的数据量。
                    if (rest < length) // 表示剩余数据量不能构成一条完整的消息，但足够解析当前存在的消息的长度。
                    {
                        // Example: 30 bytes hold a 21-byte message and 9 bytes of the next one.
                        // After the first parse offset is 21 and rest is 9, so if the next
                        // TOTAL_LEN is 21 the loop stops and returns 9.
                        break;
                    }

                    // 重新切片整个消息。
                    segment = new BufferSegment(segment.Buffer, offset, length);

                    // Step 2: Parse for this protocol message.
                    if (!ParseMessage(ref segment))
                        break;

                    // Moves on to the next message in the same buffer. When offset reaches
                    // buffer.Count, the filter reports Partial with rest 0 and the loop ends.
                    offset += length;
                }
            }
            // A length or parse error also ends the loop here, and whichever rest was set last is
            // returned.
            return rest;
        }

        /// <summary>
        /// Layout example: header "PING" in a one-byte-per-character encoding and a 3-byte body
        /// give 4+8+1+1+4+3 = 21 bytes. TOTAL_LEN is at 0, ID at 4, type at 12, header length at
        /// 13, header at 14 and body at 18.
        /// </summary>
        public override byte[] GetBytes(BinaryMessage message)
        {
            if (message == null)
                throw new ArgumentNullException("message");

            // A null Header makes TextEncoding.GetBytes throw ArgumentNullException before
            // anything is allocated.
            byte[] payload = null;

            int messageLength;

            long id = message.ID;

            byte[] headerBytes;

            byte headerLength;

            // 序列化消息头的长度。
            headerBytes = TextEncoding.GetBytes(message.Header);
            // byte 类型能表示的正整数最大值为 255， 这里约束得转换后的字符串占用的字节数量应该最大为该值。
            if (headerBytes.Length > byte.MaxValue)
                throw new InvalidOperationException("不同编码格式的字符串转换后的字节数组长度不能大于" + byte.MaxValue + "！");

            // The check above keeps the encoded header's length within one byte, so this cast never
            // truncates.
            headerLength = (byte)headerBytes.Length;

            // With a null Body the bytes end right after the header, and a receiving ParseMessage
            // then sets RawBody to default.
            if (message.Body == null)
            {
                // 获取数据的总长度。
                messageLength = TotalLengthSize + IDLength + MessageTypeLength + HeaderLengthSize + headerBytes.Length;

                payload = new byte[messageLength]; // 4 + 8 + 1 + 1 + header.Length

                // The swap runs only on little-endian hosts. It overwrites messageLength, so it
                // must come after the allocation that used the real length. BufferReader reads
                // these fields most significant byte first.
                if (BitConverter.IsLittleEndian)
                {
                    messageLength = Endian.SwapInt32(messageLength);
                    id = Endian.SwapInt64(id);
                }

                byte[] totalLengthBuffer = BitConverter.GetBytes(messageLength); // 4 bytes
                byte[] idBuffer = BitConverter.GetBytes(id); // 8 bytes

                // 写入数据。
                CopyExtensions.FastCopy(totalLengthBuffer, 0, payload, 0, TotalLengthSize);
                CopyExtensions.FastCopy(idBuffer, 0, payload, TotalLengthSize, IDLength);
                // Reads the internal type field directly. It is a single byte, so byte order does
                // not apply.
                payload[TotalLengthSize + IDLength] = message.type;
                payload[TotalLengthSize + IDLength + MessageTypeLength] = headerLength;
                CopyExtensions.FastCopy(headerBytes, 0, payload, TotalLengthSize + IDLength + MessageTypeLength + HeaderLengthSize, headerBytes.Length);
            }
            else
            {
                // 获取数据的总长度。
                messageLength = TotalLengthSize + IDLength + MessageTypeLength + HeaderLengthSize + headerBytes.Length + message.Body.Length;

                // Same layout as the bodiless branch, with the body appended after the header.
                payload = new byte[messageLength]; // 4 + 8 + 1 + 1 + header.Length + body.Length

                if (BitConverter.IsLittleEndian)
                {
                    messageLength = Endian.SwapInt32(messageLength);
                    id = Endian.SwapInt64(id);
                }

                byte[] totalLengthBuffer = BitConverter.GetBytes(messageLength); // 4 bytes
                byte[] idBuffer = BitConverter.GetBytes(id); // 8 bytes

                // 写入数据。
                CopyExtensions.FastCopy(totalLengthBuffer, 0, payload, 0, TotalLengthSize);
                CopyExtensions.FastCopy(idBuffer, 0, payload, TotalLengthSize, IDLength);
                payload[TotalLengthSize + IDLength] = message.type;
                payload[TotalLengthSize + IDLength + MessageTypeLength] = headerLength;
                CopyExtensions.FastCopy(headerBytes, 0, payload, TotalLengthSize + IDLength + MessageTypeLength + HeaderLengthSize, headerBytes.Length);
                // The body starts at 14 plus the header length, the same position ParseMessage
                // computes as innerBodyOffset.
                CopyExtensions.FastCopy(message.Body, 0, payload, TotalLengthSize + IDLength + MessageTypeLength + HeaderLengthSize + headerBytes.Length, message.Body.Length);
            }
            return payload;
        }

        /// <summary>
        /// 重置协议的状态到初始状态。
        /// </summary>
        public override void Reset()
        {
            // Rewinds the shared reader to the start of the range it last held.
            reader.Reset();
        }

        /// <summary>
        /// Expects a segment of at least 4 bytes, otherwise BufferReader throws
        /// InvalidOperationException. Process calls it only after the filter reports Completed.
        /// </summary>
        private int GetLength(ref BufferSegment segment)
        {
            // 这里因为是二进制方式存储的，因此总长度能用的 4 个字节可以解码为带符号的 32 位整型。
            reader.Reset(ref segment);
            return reader.ReadInt32();
        }

        private bool ParseMessage(ref BufferSegment segment)
        {
            // 因为需要从网络中获取比较多的数据（即非整型的数据），最好的方式是把解码拆分到各个方法中进行，这样代码会比较美观，
            // 之前那样写虽然比较粗糙，但是在最终执行的 IL 代码上是要比这样优化得刚刚的代码执行的更快的，因为随着新方法的进栈和
            // 出栈操作会使得 CLR 消耗更多的性能来完成逻辑操作，另外编译器无法将只会被执行一次的方法进行像瓦解这种优化方法。
            reader.Reset(ref segment);
            // The segment starts at TOTAL_LEN, which GetLength already read, so skipping 4 bytes
            // reaches the ID.
            reader.Skip(TotalLengthSize);

            // The ID is 8 bytes, big-endian, and the type and header length follow as single bytes
            // at 12 and 13. Process has already ensured the segment is longer than 14 bytes, so
            // these reads cannot run short.
            long id = reader.ReadInt64();
            byte messageType =  reader.ReadByte();
            byte headerLength = reader.ReadByte();

            // 计算 InnerBody。
            int innerBodyOffset = TotalLengthSize + IDLength + MessageTypeLength + HeaderLengthSize + headerLength;

            // 消息头的长度不能超出整条消息的范围。
            if (innerBodyOffset > segment.Count)
            {
                // Example: a header length of 10 puts the body at 24, so a 20-byte message ends up
                // here.
                OnError(string.Format("接收到一个消息格式不正确的消息。它的消息头长度为 {0} bytes，超出了消息的总长度 {1} bytes！", headerLength, segment.Count));
                return false;
            }

            // 这里会直接获取缓冲区的引用，而不是执行另外的内存拷贝，这样网络读取的速度应该会很快。
            BufferSegment headerSegment = new BufferSegment(segment.Buffer, segment.Offset + TotalLengthSize + IDLength + MessageTypeLength + HeaderLengthSize, headerLength);
            // 解析 Header。
            string header = resolver(headerSegment);

            // 不能接收任何一条空白或只包含空白字符的消息头。
            if (string.IsNullOrEmpty(header) || char.IsWhiteSpace(header[0]))
            {
                OnError("接收到一个消息格式不正确的消息。它的消息头要么不能正确解析，要么为空或空白字符！");
                return false;
            }

            // The fields are written only after validation, so a rejected message leaves the
            // previous contents in place.
            message.id = id;
            message.type = messageType;
            message.header = header;
            // 复用的消息实例不能保留上一条消息缓存的 body。
            message.body = null;

            // 如果切片时发现 count 参数与原始的 buffer 切片总大小一样。则说明这条传来的消息本身没有 body。
            if (segment.Count == innerBodyOffset)
                message.RawBody = default(BufferSegment);
            else
                message.RawBody = new BufferSegment(segment.Buffer, segment.Offset + innerBodyOffset, segment.Count - innerBodyOffset);

            // 这里应该让消息记住自己的数据（这样可以计算出 body 的偏移）。
            message.RawBytes = segment;
            // RawBody and RawBytes refer to the same INetBuffer that was passed to Process. The
            // handler runs synchronously, before the next message is parsed into this instance.
            OnMessageReceived(message);
            // Returning true lets Process advance offset by the whole message.
            return true;
        }
    }
}
