/*
 * Reads bytes from another running 64-bit Windows process and classifies its memory regions,
 * wrapping every outcome in a ReadResult. OpenVerified is the only way to build a reader: it opens
 * the process, then keeps the handle only if the creation time, full image path and file SHA-256
 * all equal the expected values. Read and QueryRegion share one lock and one handle, and both
 * check that the handle is open and the process alive. Read first fetches the containing region
 * through QueryRegionCore, so a copy never spans two regions. Dispose closes the handle under the
 * same lock.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace Versus.Runtime
{
    /// <summary>Strict Windows reader. Creation verifies PID, PID-reuse generation and image SHA-256.</summary>
    public sealed class WindowsMemoryReader : IRegionMemoryReader
    {
        /// <summary>
        /// Owns the process handle so CloseHandle runs when it is disposed or finalized; a zero or
        /// -1 value counts as invalid. The parameterless constructor lets the interop marshaler
        /// create it as the OpenProcess return value.
        /// </summary>
        private sealed class SafeReaderHandle : SafeHandleZeroOrMinusOneIsInvalid
        {
            public SafeReaderHandle() : base(true) { }
            protected override bool ReleaseHandle() { return CloseHandle(handle); }
        }

        /// <summary>
        /// Dispose sets this to null; Read and QueryRegion treat null or closed as Disposed.
        /// </summary>
        private SafeReaderHandle handle;
        /// <summary>
        /// Serializes reads, region queries and Dispose, so the handle cannot be closed while a
        /// call is using it.
        /// </summary>
        private readonly object gate = new object();

        /// <summary>
        /// Only OpenVerified calls this, handing over ownership of an already verified handle.
        /// </summary>
        private WindowsMemoryReader(SafeReaderHandle handle) { this.handle = handle; }
        public string Source { get { return "Windows.ReadProcessMemory"; } }

        /// <summary>Returns the lower-case SHA-256 digest of a file.</summary>
        public static string Sha256(string path)
        {
            // Hashes the whole file as a stream. BitConverter yields text like AB-01, which
            // becomes ab01 once the dashes are removed and the case lowered.
            using (FileStream stream = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "")
                    .ToLowerInvariant();
        }

        /// <summary>Opens a process only after exact identity and image-digest verification.</summary>
        public static ReadResult<WindowsMemoryReader> OpenVerified(int pid, long expectedStartUtcTicks,
            string expectedImagePath, string expectedSha256)
        {
            // IntPtr.Size of 8 requires this process itself to be 64-bit; the address conversions
            // from long to IntPtr rely on 64-bit pointers.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT || IntPtr.Size != 8)
                return ReadResult<WindowsMemoryReader>.Fail(ReadStatus.Unsupported,
                    "This backend requires a 64-bit Windows process.", "Windows.OpenProcess");
            // Every identity field is mandatory, so a missing start time, path or digest fails
            // before any handle is opened.
            if (pid < 1 || expectedStartUtcTicks <= 0
                || string.IsNullOrWhiteSpace(expectedImagePath)
                || string.IsNullOrWhiteSpace(expectedSha256))
                return ReadResult<WindowsMemoryReader>.Fail(ReadStatus.InvalidData,
                    "An exact process identity and image SHA-256 are required.",
                    "Windows.OpenProcess");
            // Read access serves ReadProcessMemory, limited query serves the process time and
            // image-name lookups, and synchronize serves the zero-timeout WaitForSingleObject
            // liveness checks.
            const uint access = PROCESS_VM_READ | PROCESS_QUERY_LIMITED_INFORMATION | SYNCHRONIZE;
            SafeReaderHandle handle = OpenProcess(access, false, pid);
            if (handle.IsInvalid)
            {
                // The error code is captured before Dispose so no later API call can overwrite it.
                // Access denied is reported separately, and every other failure as Unavailable.
                int error = Marshal.GetLastWin32Error();
                handle.Dispose();
                return ReadResult<WindowsMemoryReader>.Fail(error == ERROR_ACCESS_DENIED
                    ? ReadStatus.AccessDenied : ReadStatus.Unavailable, new Win32Exception(error).Message,
                    "Windows.OpenProcess");
            }
            try
            {
                const uint win32PathFormat = 0;
                long created;
                long exited;
                long kernel;
                long user;
                // size carries the buffer capacity in characters into QueryFullProcessImageName
                // and brings the written length back out.
                var image = new System.Text.StringBuilder(32768);
                uint size = (uint)image.Capacity;
                // A process handle becomes signaled when the process exits. With a zero timeout,
                // any result other than WAIT_TIMEOUT means the process has ended or the wait
                // failed, and the catch below reports it as Unavailable.
                if (WaitForSingleObject(handle, 0) != WAIT_TIMEOUT)
                    throw new InvalidOperationException("Target is not running.");
                // If either call fails, it throws with the last Win32 error, which the catch also
                // maps to Unavailable.
                if (!GetProcessTimes(handle, out created, out exited, out kernel, out user)
                    || !QueryFullProcessImageName(handle, win32PathFormat, image, ref size))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                // Three checks must all pass. The creation time, converted from FILETIME to UTC
                // ticks, must match exactly, which rejects a reused PID. The full paths are
                // normalized and compared case-insensitively. The file at the reported path is
                // then hashed and compared case-insensitively, so an upper-case expected digest
                // still matches.
                if (DateTime.FromFileTimeUtc(created).Ticks != expectedStartUtcTicks
                    || !string.Equals(Path.GetFullPath(image.ToString()),
                        Path.GetFullPath(expectedImagePath), StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(Sha256(image.ToString()), expectedSha256,
                        StringComparison.OrdinalIgnoreCase))
                {
                    // On a mismatch the handle is closed here, because no reader takes ownership
                    // of it.
                    handle.Dispose();
                    return ReadResult<WindowsMemoryReader>.Fail(ReadStatus.BuildMismatch,
                        "PID identity, executable path or SHA-256 does not match the verified target.",
                        "Windows.OpenProcess");
                }
                // Ownership of the handle moves to the new reader, which closes it on Dispose.
                return ReadResult<WindowsMemoryReader>.Ok(new WindowsMemoryReader(handle), "Windows.OpenProcess");
            }
            catch (Exception exception)
            {
                // Any exception, including one raised while hashing the image file, closes the
                // handle and is reported as Unavailable with its message.
                handle.Dispose();
                return ReadResult<WindowsMemoryReader>.Fail(ReadStatus.Unavailable,
                    exception.Message, "Windows.OpenProcess");
            }
        }

        public ReadResult<byte[]> Read(ulong address, int length)
        {
            lock (gate)
            {
                if (handle == null || handle.IsClosed) return ReadResult<byte[]>.Fail(ReadStatus.Disposed, "Reader is closed.", Source);
                // Rejects zero, addresses that do not fit a signed 64-bit value, and lengths
                // outside 1 to MaximumRead. The last test keeps address plus length within
                // long.MaxValue: with length 16, the highest accepted address is long.MaxValue
                // minus 16.
                if (address == 0 || address > (ulong)long.MaxValue || length < 1 || length > MaximumRead
                    || address > (ulong)(long.MaxValue - length))
                    return ReadResult<byte[]>.Fail(ReadStatus.InvalidAddress, "Invalid address or read length; maximum is 1 MiB.", Source);
                // Checked on every read, because the target may exit after verification.
                if (WaitForSingleObject(handle, 0) != WAIT_TIMEOUT)
                    return ReadResult<byte[]>.Fail(ReadStatus.ProcessExited, "Target has exited or is unavailable.", Source);

                // Validate the readable region before calling ReadProcessMemory. This
                // prevents crossing from one committed readable allocation into an adjacent
                // guard page or writable region during a partial OS read.
                ReadResult<MemoryRegionObservation> region = QueryRegionCore(address);
                if (!region.IsAvailable) return ReadResult<byte[]>.Fail(region.Status, region.Detail, region.Source);
                // Rejects a region record that starts above the address or has zero size, since
                // either would make the offset arithmetic below meaningless.
                if (address < region.Value.BaseAddress || region.Value.Size == 0)
                    return ReadResult<byte[]>.Fail(ReadStatus.InvalidAddress, "Windows returned an invalid memory-region boundary.", Source);
                ulong offset = address - region.Value.BaseAddress;
                // The whole range must fit inside the single readable region that holds its start.
                // For a region at 0x2000 of size 0x1000, reading 0x200 bytes at 0x2F00 gives
                // offset 0xF00; only 0x100 bytes remain, so the read is refused. Subtracting
                // rather than adding avoids overflow.
                if (!region.Value.Readable || offset > region.Value.Size || (ulong)length > region.Value.Size - offset)
                    return ReadResult<byte[]>.Fail(ReadStatus.InvalidAddress, "Read crosses an unreadable, guarded, uncommitted, or separate memory region.", Source);

                byte[] buffer = new byte[length];
                UIntPtr count;
                // length is at most 1 MiB, so the uint conversion is exact; count receives how
                // many bytes were copied.
                bool ok = ReadProcessMemory(handle, new IntPtr(unchecked((long)address)), buffer, new UIntPtr((uint)length), out count);
                if (!ok)
                {
                    int error = Marshal.GetLastWin32Error();
                    // ERROR_PARTIAL_COPY becomes PartialRead and access denied becomes
                    // AccessDenied; every other error is treated as a bad address.
                    ReadStatus status = error == ERROR_PARTIAL_COPY ? ReadStatus.PartialRead :
                        error == ERROR_ACCESS_DENIED ? ReadStatus.AccessDenied : ReadStatus.InvalidAddress;
                    return ReadResult<byte[]>.Fail(status, new Win32Exception(error).Message, Source);
                }
                // A call that reports success but copied fewer bytes than requested still fails,
                // so callers only ever receive full buffers.
                return count.ToUInt64() == (ulong)length
                    ? ReadResult<byte[]>.Ok(buffer, Source)
                    : ReadResult<byte[]>.Fail(ReadStatus.PartialRead, "Incomplete read was rejected.", Source);
            }
        }

        /// <summary>Returns the complete virtual-memory region containing a valid address.</summary>
        public ReadResult<MemoryRegionObservation> QueryRegion(ulong address)
        {
            // Applies the same closed, range and liveness checks as Read before asking Windows
            // about the region.
            lock (gate)
            {
                if (handle == null || handle.IsClosed)
                    return ReadResult<MemoryRegionObservation>.Fail(ReadStatus.Disposed,
                        "Reader is closed.", Source);
                if (address == 0 || address > (ulong)long.MaxValue)
                    return ReadResult<MemoryRegionObservation>.Fail(ReadStatus.InvalidAddress,
                        "Address is outside the supported range.", Source);
                if (WaitForSingleObject(handle, 0) != WAIT_TIMEOUT)
                    return ReadResult<MemoryRegionObservation>.Fail(ReadStatus.ProcessExited,
                        "Target has exited or is unavailable.", Source);
                return QueryRegionCore(address);
            }
        }

        /// <summary>
        /// Expects the caller to hold gate and to have checked that the handle is open; Read calls
        /// it inside its own lock. A zero return from VirtualQueryEx means no information was
        /// written, so the error maps to AccessDenied or InvalidAddress.
        /// </summary>
        private ReadResult<MemoryRegionObservation> QueryRegionCore(ulong address)
        {
            MEMORY_BASIC_INFORMATION information;
            UIntPtr queried = VirtualQueryEx(handle, new IntPtr(unchecked((long)address)),
                out information, new UIntPtr((uint)Marshal.SizeOf(typeof(MEMORY_BASIC_INFORMATION))));
            if (queried == UIntPtr.Zero)
            {
                int error = Marshal.GetLastWin32Error();
                return ReadResult<MemoryRegionObservation>.Fail(error == ERROR_ACCESS_DENIED
                        ? ReadStatus.AccessDenied : ReadStatus.InvalidAddress,
                    new Win32Exception(error).Message, Source);
            }
            ulong baseAddress = unchecked((ulong)information.BaseAddress.ToInt64());
            ulong size = information.RegionSize.ToUInt64();
            bool committed = information.State == MEM_COMMIT;
            // The low byte holds the base protection. Modifier flags above it, such as PAGE_GUARD,
            // are masked off here and tested separately on the full value.
            uint protection = information.Protect & 0xFF;
            // Readable needs committed memory, no guard flag and one of the six readable base
            // protections. For example, Protect 0x104 has base PAGE_READWRITE but also the guard
            // bit, so the region is not readable.
            bool readable = committed && (information.Protect & PAGE_GUARD) == 0 &&
                protection != PAGE_NOACCESS && protection != 0 && (
                    protection == PAGE_READONLY || protection == PAGE_READWRITE ||
                    protection == PAGE_WRITECOPY || protection == PAGE_EXECUTE_READ ||
                    protection == PAGE_EXECUTE_READWRITE || protection == PAGE_EXECUTE_WRITECOPY);
            return ReadResult<MemoryRegionObservation>.Ok(new MemoryRegionObservation
            {
                BaseAddress = baseAddress, Size = size, Protection = information.Protect,
                Type = information.Type, Readable = readable
            }, Source);
        }

        public void Dispose()
        {
            // Closes the handle once and nulls it; repeated calls do nothing more, and later calls
            // report Disposed.
            lock (gate) { if (handle != null) handle.Dispose(); handle = null; }
        }

        /// <summary>
        /// Caps each Read at 1 MiB (1,048,576 bytes).
        /// </summary>
        private const int MaximumRead = 1024 * 1024;
        private const int ERROR_ACCESS_DENIED = 5;
        private const int ERROR_PARTIAL_COPY = 299;
        private const uint WAIT_TIMEOUT = 258;
        private const uint PROCESS_VM_READ = 0x0010;
        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        private const uint SYNCHRONIZE = 0x00100000;
        private const uint MEM_COMMIT = 0x1000;
        private const uint PAGE_NOACCESS = 0x01, PAGE_READONLY = 0x02, PAGE_READWRITE = 0x04;
        private const uint PAGE_WRITECOPY = 0x08, PAGE_EXECUTE_READ = 0x20;
        private const uint PAGE_EXECUTE_READWRITE = 0x40, PAGE_EXECUTE_WRITECOPY = 0x80;
        private const uint PAGE_GUARD = 0x100;
        /// <summary>
        /// Managed mirror of the Win32 MEMORY_BASIC_INFORMATION that VirtualQueryEx fills. Fields
        /// are laid out in declaration order, and its marshaled size is passed as the buffer
        /// length.
        /// </summary>
        private struct MEMORY_BASIC_INFORMATION
        {
            public IntPtr BaseAddress, AllocationBase;
            public uint AllocationProtect;
            public UIntPtr RegionSize;
            public uint State, Protect, Type;
        }

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error read each call's error code; CloseHandle,
        /// used only when releasing, leaves it out.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "OpenProcess")]
        private static extern SafeReaderHandle OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ReadProcessMemory(SafeReaderHandle process, IntPtr address, [Out] byte[] buffer, UIntPtr length, out UIntPtr read);
        [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "VirtualQueryEx")]
        private static extern UIntPtr VirtualQueryEx(SafeReaderHandle process, IntPtr address, out MEMORY_BASIC_INFORMATION information, UIntPtr length);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetProcessTimes(SafeReaderHandle process, out long created, out long exited, out long kernel, out long user);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageName(SafeReaderHandle process,
            uint flags, System.Text.StringBuilder path, ref uint count);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint WaitForSingleObject(SafeReaderHandle process, uint milliseconds);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);
    }
}
