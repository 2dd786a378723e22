using System;

namespace Versus.Runtime
{
    /// <summary>
    /// Source names the backend and is passed into each result the reader returns.
    /// </summary>
    public interface IMemoryReader : IDisposable
    {
        string Source { get; }
        ReadResult<byte[]> Read(ulong address, int length);
    }

    /// <summary>Optional capability for readers that can classify a virtual-memory address.</summary>
    public interface IRegionMemoryReader : IMemoryReader
    {
        ReadResult<MemoryRegionObservation> QueryRegion(ulong address);
    }

    public interface IGameAdapter : IDisposable
    {
        string Id { get; }
        Capability[] Capabilities { get; }
        ReadResult<PlayerSnapshot> ReadPlayer();
    }
}
