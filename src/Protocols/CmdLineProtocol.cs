/*
 * Splits a byte stream into text command lines and serializes commands back. Process hands the
 * buffer to a TerminatorReceiveFilter, which finds each terminator. ParseMessage decodes the line,
 * splits the command name from the rest at the first space, and raises MessageReceived with one
 * reused TextMessage. InitializeTextEncoding on Protocol<TextMessage>, and then
 * InitializeTerminator, must run before any instance is created, because the space and terminator
 * bytes are static and encoded once.
 */
using System;
using System.Text;
using EVRARO.Network.Common;

namespace EVRARO.Network.Protocols
{
    /// <summary>
    /// 表示某种应用层协议，该协议基于面向流式的传输方式的应用层协议，采用简单的命令行格式来实现数据报文的交换。
    /// 命令行格式：一条命令由一个命令名构成，可以没有命令体，命令名采用大写字母表示，如果有命令体的话，命令名和命令体之间
    /// 使用空格来分割，命令名和命令体结合起来（依次从左到右）构成了一条完整的命令，命令以 CR、LF 或它们的组合结尾。
    ///
    /// 基于文本行的协议实例可以重用
    /// </summary>
    public sealed class CmdLineProtocol : Protocol<TextMessage>
    {
        /// <summary>
        /// Both arrays are shared by every instance and stay null until InitializeTerminator runs.
        /// Calling it again changes what GetBytes writes, but filters that were already built keep
        /// their old terminator array.
        /// </summary>
        private static byte[] SpaceBytes;
        private static byte[] TerminatorBytes;
        private static readonly char SpaceChar = ' ';

        private TerminatorReceiveFilter filter;
        private TextMessage message;

        /// <summary>
        /// 初始化 CmdLineProtocol 类的新实例。
        /// </summary>
        public CmdLineProtocol()
        {
            // A null TerminatorBytes means InitializeTerminator has not been called.
            if (TextEncoding == null || MessageMaxLength <= 0 || TerminatorBytes == null)
                throw new Exception("未正确初始化协议！");

            filter = new TerminatorReceiveFilter(TerminatorBytes);
            message = new TextMessage();
        }

        /// <summary>
        /// 初始化协议类所需的静态值。该方法可以重载传入协议的行结尾的终结符常量值。
        /// 注意：该方法需要在调用 InitializeTextEncoding 之后才能使用。
        /// </summary>
        /// <param name="terminator">行结尾的终结符，默认为 CRLF，可用于设置 CR、LF 或 CR+LF 等终结符。</param>
        public static void InitializeTerminator(string terminator = "\r\n")
        {
            // TextEncoding must be set first, or this line throws NullReferenceException.
            SpaceBytes = TextEncoding.GetBytes(" ");
            // Under a UTF-16 encoding CRLF becomes 4 bytes, and the filter matches whatever bytes
            // come out here.
            TerminatorBytes = TextEncoding.GetBytes(terminator);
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
            int offset = 0;
            int rest;
            while (true)
            {
                // Each call scans from offset for the terminator. The returned segment runs from
                // offset through the last terminator byte, so its Count includes the terminator.
                BufferSegment segment = filter.Filter(buffer, offset, out rest);
                if (filter.State == FilterState.Partial) // The buffer is not complete.
                {
                    // .NET 中 string 类型最大长度约 2GB（考虑到可变大小的字符集），而在此最大允许的消息长度由 MessageMaxLength
                    // 决定。如果该由协议过滤器过滤后的消息长度大于最大允许的消息长度，则认为当前
                    // 协议已经到了无法完成任何工作的地步了，应该去通知协议使用者这个信息。
                    if ((int)buffer.Count - offset > MessageMaxLength)
                    {
                        OnError(string.Format("接收到一个长度为 {0} bytes 的消息，但允许的消息最大长度为 {1} bytes！", buffer.Count, MessageMaxLength));
                        break;
                    }
                    // 如果一条消息数据不完整，则及时跳出循环来告知网络系统从此处下一次应该接收的最少数据量是多少。
                    break;
                }
                else if (filter.State == FilterState.Completed)
                {
                    // 不对 rest 是否等于 0 进行优化处理的原因在于：代码中不进行优化，可以达到更充分的封装的目的。
                    bool isSuccess = ParseMessage(ref segment);
                    // 只要有一条消息解析出错就直接退出。
                    if (!isSuccess)
                        break;
                    // 如果有成功的解析，则自动增加下一轮偏移。
                    offset += segment.Count;
                    // 如果所有的数据报文解析完毕，则退出。
                    if (rest == 0)
                        break;
                }
            }
            // After a Completed pass, rest is the number of bytes after the terminator. After a
            // Partial pass, it is the whole unterminated tail.
            return rest; // Rest length.
        }

        /// <summary>
        /// Example: header "GET", body "x", ASCII encoding and CRLF give G E T space x CR LF, which
        /// is 7 bytes. A null Header throws from GetBytes, and an empty Body string still writes
        /// the space.
        /// </summary>
        public override byte[] GetBytes(TextMessage message)
        {
            if (message == null)
                throw new ArgumentNullException("message");

            byte[] data = null;

            byte[] headerBytes = TextEncoding.GetBytes(message.Header);

            if (message.Body != null)
            {
                byte[] bodyBytes = TextEncoding.GetBytes(message.Body);

                data = new byte[headerBytes.Length + SpaceBytes.Length + bodyBytes.Length + TerminatorBytes.Length];

                CopyExtensions.FastCopy(headerBytes, 0, data, 0, headerBytes.Length);
                CopyExtensions.FastCopy(SpaceBytes, 0, data, headerBytes.Length, SpaceBytes.Length);
                CopyExtensions.FastCopy(bodyBytes, 0, data, headerBytes.Length + SpaceBytes.Length, bodyBytes.Length);
                CopyExtensions.FastCopy(TerminatorBytes, 0, data, headerBytes.Length + SpaceBytes.Length + bodyBytes.Length, TerminatorBytes.Length);
            }
            else
            {
                data = new byte[headerBytes.Length + TerminatorBytes.Length];

                CopyExtensions.FastCopy(headerBytes, 0, data, 0, headerBytes.Length);
                CopyExtensions.FastCopy(TerminatorBytes, 0, data, headerBytes.Length, TerminatorBytes.Length);
            }

            return data;
        }

        /// <summary>
        /// 重置协议的状态到初始状态。
        /// </summary>
        public override void Reset()
        {
            // Clears the filter's state and its partial terminator match, so the next Process
            // starts matching from scratch.
            filter.Reset();
        }

        /// <summary>
        /// 解析消息的各个属性并触发消息通知事件。
        /// </summary>
        /// <param name="segment">要解析的数据报文。</param>
        /// <returns>解析数据报文的结果；如果成功则为 true，否则为 false。</returns>
        private bool ParseMessage(ref BufferSegment segment)
        {
            // The limit here counts the terminator bytes as well.
            if (segment.Count > MessageMaxLength)
            {
                OnError(string.Format("接收到一个长度为 {0} bytes 的消息，但允许的消息最大长度为 {1} bytes！", segment.Count, MessageMaxLength));
                return false;
            }

            // Decodes the line without its terminator bytes, from a fresh copy of its bytes.
            string command = TextEncoding.GetString(new BufferSegment(segment.Buffer, segment.Offset, Math.Max(segment.Count - filter.Mark.Length, 0)));
            // 不能接收任何一条空白或只包含空白字符的消息头。
            if (string.IsNullOrEmpty(command) || char.IsWhiteSpace(command[0]))
            {
                OnError("接收到的数据报文中没有包头，即没有命令名，或者首字母是空白字符！");
                return false;
            }

            // Only the first space splits the line, so "SET a b" gives header "SET", and the body
            // keeps everything after that space.
            int spaceIndex = command.IndexOf(SpaceChar);
            if (spaceIndex < 0)
            {
                message.Header = command;
                // Body must be cleared explicitly, because the same TextMessage still holds the
                // previous command's body.
                message.Body = null;
            }
            else
            {
                message.Header = command.Substring(0, spaceIndex);
                message.Body = command.Substring(spaceIndex + 1); // Skip the space character.
            }

            // 这里应该让消息记住自己的数据（这样可以计算出 body 的偏移）。
            message.RawBytes = segment;
            // Handlers receive the shared instance, whose fields change when the next line is
            // parsed.
            OnMessageReceived(message);
            return true;
        }
    }
}
