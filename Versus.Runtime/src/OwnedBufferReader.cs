/*
 * Reads from a block of this process's own memory, given by start and length, copying bytes with
 * Marshal.Copy only when the whole request lies inside the block. Reads and Dispose both lock the
 * sync object the caller supplies, so any code sharing that lock is serialized with each copy.
 * After Dispose, reads report Disposed.
 */
using System;
using System.Runtime.InteropServices;

namespace Versus.Runtime
{
    /// <summary>In-process reader used by the demo. It validates its own exclusive byte span.</summary>
    public sealed class OwnedBufferReader : IMemoryReader
    {
        public string Source { get { return "Demo.OwnedBuffer / in-process"; } }
        public OwnedBufferReader(IntPtr start, int length, object syncRoot)
        {
            if (start == IntPtr.Zero || length < 1 || syncRoot == null) throw new ArgumentException("Invalid owned buffer.");
            this.start = start; this.length = length; gate = syncRoot;
        }
        public ReadResult<byte[]> Read(ulong address, int count)
        {
            lock (gate)
            {
                if (disposed) return ReadResult<byte[]>.Fail(ReadStatus.Disposed, "Owned buffer reader closed.", Source);
                ulong first = unchecked((ulong)start.ToInt64());
                // count ≤ length is tested first, so length - count never goes negative. Comparing
                // address - first with it avoids overflow: with length 16, a count-8 read starting
                // 8 bytes in passes, and one starting 9 bytes in fails.
                if (count < 1 || count > length || address < first || address - first > (ulong)(length - count))
                    return ReadResult<byte[]>.Fail(ReadStatus.InvalidAddress, "Read exceeds the owned demo buffer.", Source);
                byte[] buffer = new byte[count];
                Marshal.Copy(new IntPtr(unchecked((long)address)), buffer, 0, count);
                return ReadResult<byte[]>.Ok(buffer, Source);
            }
        }
        public void Dispose() { lock (gate) disposed = true; }
        private readonly object gate;
        private readonly IntPtr start;
        private readonly int length;
        private bool disposed;
    }
}
