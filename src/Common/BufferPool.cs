/*
 * A fixed-size byte array pool: an ObjectPool whose creator makes arrays of exactly bufferSize
 * bytes, and BufferSize reports that length.
 */
namespace EVRARO.Network.Common
{
    public class BufferPool : ObjectPool<byte[]>, IBufferPool
    {
        public int BufferSize
        {
            get;
            private set;
        }

        public BufferPool(int initialCount, int bufferSize) : base(initialCount, ()=>new byte[bufferSize])
        {
            this.BufferSize = bufferSize;
        }
    }
}
