using EVRARO.Network.Common;

namespace EVRARO.Network.Protocols
{
    public interface IReceiveFilter
    {
        BufferSegment Filter(INetBuffer buffer, int offset, out int rest);

        FilterState State { get; }

        void Reset();
    }
}
