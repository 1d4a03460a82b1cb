/*
 * The write side matching IBufferReader: one typed write per read method, each returning a bool,
 * plus bulk WriteBytes overloads that return an int.
 */
namespace EVRARO.Network.Common
{
    public interface IBufferWriter
    {
        int WriteBytes(byte[] buffer, int index, int count);

        int WriteBytes(byte[] buffer);

        bool WriteBoolean(bool value);

        bool WriteByte(byte value);

        bool WriteSByte(sbyte value);

        bool WriteInt16(short value);

        bool WriteUInt16(ushort value);

        bool WriteInt32(int value);

        bool WriteUInt32(uint value);

        bool WriteInt64(long value);

        bool WriteUInt64(ulong value);

        bool WriteSingle(float value);

        bool WriteDouble(double value);

        bool WriteString(string value);
    }
}
