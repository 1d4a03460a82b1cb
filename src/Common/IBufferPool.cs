/*
 * A byte-array pool that reports the fixed length of its arrays.
 */
namespace EVRARO.Network.Common
{
    public interface IBufferPool : IPool<byte[]>
    {
        int BufferSize { get; }
    }
}
