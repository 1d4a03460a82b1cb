/*
 * The read side of a byte buffer: bulk reads into or out of arrays, one typed read per primitive
 * type plus strings, and Skip to pass over bytes.
 */
namespace EVRARO.Network.Common
{
    public interface IBufferReader
    {
        int ReadBytes(byte[] buffer, int index, int count);

        int ReadBytes(byte[] buffer);

        byte[] ReadBytes(int count);

        bool ReadBoolean();

        byte ReadByte();

        sbyte ReadSByte();

        short ReadInt16();

        ushort ReadUInt16();

        int ReadInt32();

        uint ReadUInt32();

        long ReadInt64();

        ulong ReadUInt64();

        float ReadSingle();

        double ReadDouble();

        string ReadString();

        void Skip(int count);
    }
}
