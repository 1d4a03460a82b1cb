/*
 * A byte buffer with a Capacity and a filled Count, indexable and enumerable byte by byte. It
 * copies out with CopyTo and ToArray, appends with WriteFrom, moves bytes out with Take, and
 * offers Reset and Dispose.
 */
using System;
using System.Collections.Generic;

namespace EVRARO.Network.Common
{
    public interface INetBuffer : IDisposable, IEnumerable<byte>
    {
        uint Capacity { get; }

        uint Count { get; }

        int CopyTo(int srcIndex, byte[] array, int dstIndex, int count);

        int WriteFrom(byte[] array, int startIndex, int count);

        int WriteFrom(INetBuffer buffer, int offset, int count);

        int WriteFrom(BufferSegment segment);

        void Take(byte[] array, int startIndex, int count);

        void Take(INetBuffer buffer, int count);

        byte[] ToArray();

        void Reset(int rest);

        void Reset();

        byte this[int index] { get; set; }
    }
}
