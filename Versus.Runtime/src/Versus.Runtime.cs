/*
 * Reads fixed-layout snapshots from another process's memory and gathers process and image
 * metadata, and returns every outcome as a ReadResult that carries a status instead of a sentinel
 * value. A small JSON schema (MemorySchema) declares little-endian fields, which are validated for
 * type, size, range and overlap, and SnapshotDecoder reads typed fields from a byte buffer of
 * exactly the schema's size. DemoAdapter reads through an IMemoryReader using a sequence counter:
 * it reads the counter, then the whole block, then the counter again, and accepts the block only
 * when the counter is even and unchanged and the identity fields match. RobloxAdapter only reports
 * capabilities and refuses player reads. The reader extensions, PortableExecutableProbe and
 * ProcessInspector decode typed values, PE header facts and OS process metadata, turning each
 * failure into a status.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text;

namespace Versus.Runtime {
    /// <summary>
    /// Explicit result contract for every foreign-memory read. Never encode process
    /// exit, unsupported features and a legitimately unavailable value as the same
    /// sentinel. Values are snapshots, not live references.
    /// </summary>
    public sealed class ReadResult<T> {
        /// <summary>
        /// Held apart from the public Value so the getter can refuse access on failure; failed
        /// results store default(T) here.
        /// </summary>
        private readonly T value;
        public ReadStatus Status { get; private set; }
        public string Detail { get; private set; }
        public string Source { get; private set; }
        public DateTime ObservedUtc { get; private set; }
        public bool IsAvailable { get { return Status == ReadStatus.Available; } }
        public T Value {
            get {
                if (!IsAvailable) {
                    // Reading Value on a failed result throws with the status and detail in the
                    // message, so callers test IsAvailable first.
                    throw new InvalidOperationException(Status + ": " + Detail);
                }
                return value;
            }
        }
        private ReadResult(ReadStatus status, T value, string detail, string source) {
            Status = status;
            this.value = value;
            Detail = detail;
            Source = source;
            // The timestamp is taken when Ok or Fail builds the result, not when the underlying
            // memory was read.
            ObservedUtc = DateTime.UtcNow;
        }
        public static ReadResult<T> Ok(T value, string source) {
            return new ReadResult<T>(ReadStatus.Available, value, "", source);
        }
        public static ReadResult<T> Fail(ReadStatus status, string detail, string source) {
            // Keeps the rule that Available always comes from Ok, paired with a real value and an
            // empty Detail.
            if (status == ReadStatus.Available) {
                throw new ArgumentException("Failure must not be Available.");
            }
            return new ReadResult<T>(status, default(T), detail, source);
        }
    }

    /// <summary>
    /// Adapters build a fresh array of these on each Capabilities read, pairing an identifier with
    /// a support flag and a human-readable reason.
    /// </summary>
    public sealed class Capability {
        public string Id { get; private set; }
        public bool Supported { get; private set; }
        public string Reason { get; private set; }
        public Capability(string id, bool supported, string reason) {
            Id = id;
            Supported = supported;
            Reason = reason;
        }
    }

    [DataContract]
    public sealed class Vector3Value {
        [DataMember]
        public float X { get; private set; }
        [DataMember]
        public float Y { get; private set; }
        [DataMember]
        public float Z { get; private set; }
        public Vector3Value(float x, float y, float z) {
            X = x;
            Y = y;
            Z = z;
        }
        public override string ToString() {
            // Invariant culture keeps the decimal point fixed across locales; for example (1.5,
            // -2, 3.25) prints as "(1.50, -2.00, 3.25)".
            return string.Format(CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", X, Y, Z);
        }
    }

    [DataContract]
    public sealed class PlayerSnapshot {
        [DataMember]
        public string Name { get; private set; }
        [DataMember]
        public float Speed { get; private set; }
        [DataMember]
        public Vector3Value Position { get; private set; }
        [DataMember]
        public long Heartbeat { get; private set; }
        [DataMember]
        public int Sequence { get; private set; }
        public PlayerSnapshot(string name, float speed, Vector3Value position, long heartbeat, int sequence) {
            Name = name;
            Speed = speed;
            Position = position;
            Heartbeat = heartbeat;
            // Sequence is the even counter value observed around the read, so equal sequences mean
            // the same target state.
            Sequence = sequence;
        }
    }

    /// <summary>
    /// Data-only versioned layout. It deliberately accepts a tiny primitive set;
    /// no executable members, pointers chains, expressions or arbitrary scripts.
    /// </summary>
    [DataContract]
    public sealed class MemoryField {
        /// <summary>
        /// Validate requires Length to be 4 for int32, uint32 and float32 and 8 for int64, while
        /// utf8 and bytes accept any positive length.
        /// </summary>
        [DataMember(Name = "id")]
        public string Id;
        [DataMember(Name = "type")]
        public string Type; // int32,uint32,int64,float32,utf8,bytes
        [DataMember(Name = "offset")]
        public int Offset;
        [DataMember(Name = "length")]
        public int Length;
    }

    [DataContract]
    public sealed class MemorySchema {
        [DataMember(Name = "id")]
        public string Id;
        [DataMember(Name = "byteOrder")]
        public string ByteOrder;
        /// <summary>
        /// Total snapshot size in bytes, which must be between 1 and 1048576. Decoders require
        /// buffers of exactly this length.
        /// </summary>
        [DataMember(Name = "size")]
        public int Size;
        [DataMember(Name = "fields")]
        public MemoryField[] Fields;

        public static MemorySchema Load(string path) {
            using (FileStream stream = File.OpenRead(path)) {
                // The file length is checked before deserializing, so any file over 65536 bytes is
                // rejected without being parsed.
                if (stream.Length > 64 * 1024) {
                    throw new InvalidDataException("Schema exceeds 64 KiB.");
                }
                MemorySchema schema = (MemorySchema)new DataContractJsonSerializer(typeof(MemorySchema)).ReadObject(stream);
                // Only a schema that passes Validate is returned, but a schema built in code must
                // call Validate itself.
                schema.Validate();
                return schema;
            }
        }

        public void Validate() {
            // The header must have a non-blank Id, ByteOrder exactly "little", a Size from 1 to
            // 1048576 and a non-null Fields array of at most 256 entries. An empty array passes.
            if (string.IsNullOrWhiteSpace(Id) || ByteOrder != "little" || Size < 1 || Size > 1048576 || Fields == null || Fields.Length > 256) {
                throw new InvalidDataException("Invalid schema header or unsupported byte order.");
            }
            var ids = new HashSet<string>(StringComparer.Ordinal);
            // One flag per schema byte records which field already claimed it, which is how
            // overlaps are found.
            var used = new bool[Size];
            foreach (MemoryField f in Fields) {
                // Offset > Size - Length is the overflow-free form of Offset + Length > Size. With
                // Size 128 and Length 4, the largest allowed Offset is 124. Duplicate ids fail
                // because HashSet.Add returns false under ordinal comparison.
                if (f == null || string.IsNullOrWhiteSpace(f.Id) || !ids.Add(f.Id) || f.Offset < 0 || f.Length < 1 || f.Offset > Size - f.Length) {
                    throw new InvalidDataException("Invalid, duplicate or out-of-range field.");
                }
                // Unknown type names map to 0 and are rejected below. For utf8 and bytes the
                // expected size is the declared Length, so any positive length fits.
                int expected = f.Type == "int32" || f.Type == "uint32" || f.Type == "float32" ? 4 : (f.Type == "int64" ? 8 : (f.Type == "utf8" || f.Type == "bytes" ? f.Length : 0));
                if (expected == 0) {
                    throw new InvalidDataException("Unsupported field type: " + f.Type);
                }
                if (f.Length != expected) {
                    throw new InvalidDataException("Incorrect field size: " + f.Id);
                }
                // For example, a field at offset 0 with length 8 followed by one at offset 4 with
                // length 4 throws when it reaches byte 4.
                for (int i = f.Offset; i < f.Offset + f.Length; i++) {
                    if (used[i]) {
                        throw new InvalidDataException("Overlapping field: " + f.Id);
                    }
                    used[i] = true;
                }
            }
        }

        /// <summary>
        /// Linear search by exact id. The type must match too, so each decoder accessor fails with
        /// InvalidDataException instead of reading bytes of the wrong width. It expects a validated
        /// schema with non-null Fields.
        /// </summary>
        public MemoryField Field(string id, string type) {
            foreach (MemoryField f in Fields) {
                if (f.Id == id) {
                    if (f.Type != type) {
                        throw new InvalidDataException("Type mismatch: " + id);
                    }
                    return f;
                }
            }
            throw new InvalidDataException("Missing schema field: " + id);
        }
    }

    /// <summary>Immutable little-endian snapshot decoder shared by real readers and tests.</summary>
    public sealed class SnapshotDecoder {
        private readonly MemorySchema schema;
        private readonly byte[] bytes;
        public SnapshotDecoder(MemorySchema schema, byte[] bytes) {
            // BitConverter decodes in host byte order, so a big-endian host is refused. Because
            // Validate keeps every field inside Size, an exact-size buffer keeps every offset read
            // in bounds.
            if (!BitConverter.IsLittleEndian || bytes == null || bytes.Length != schema.Size) {
                throw new InvalidDataException("Snapshot size/endianness mismatch.");
            }
            this.schema = schema;
            this.bytes = bytes;
        }
        /// <summary>
        /// Each accessor asks for its own type, so the width it reads always equals the field's
        /// validated Length.
        /// </summary>
        public int Int32(string id) { return BitConverter.ToInt32(bytes, schema.Field(id, "int32").Offset); }
        public uint UInt32(string id) { return BitConverter.ToUInt32(bytes, schema.Field(id, "uint32").Offset); }
        public long Int64(string id) { return BitConverter.ToInt64(bytes, schema.Field(id, "int64").Offset); }
        public float Float32(string id) {
            float value = BitConverter.ToSingle(bytes, schema.Field(id, "float32").Offset);
            // NaN and infinities are refused here because comparisons with NaN are false, so a NaN
            // would slip past range checks such as the speed test in DemoAdapter.
            if (float.IsNaN(value) || float.IsInfinity(value)) {
                throw new InvalidDataException("Non-finite value: " + id);
            }
            return value;
        }
        public byte[] Bytes(string id) {
            MemoryField f = schema.Field(id, "bytes");
            byte[] result = new byte[f.Length];
            // Returns a new array, so callers cannot change the decoder's buffer through it.
            Buffer.BlockCopy(bytes, f.Offset, result, 0, f.Length);
            return result;
        }
        /// <summary>
        /// length is the caller's count of used bytes, from 0 up to the field's Length, and 0
        /// yields an empty string. The encoder is built to throw on invalid bytes, so malformed
        /// UTF-8 raises instead of being replaced.
        /// </summary>
        public string Utf8(string id, int length) {
            MemoryField f = schema.Field(id, "utf8");
            if (length < 0 || length > f.Length) {
                throw new InvalidDataException("String length exceeds schema.");
            }
            return new UTF8Encoding(false, true).GetString(bytes, f.Offset, length);
        }
    }

    /// <summary>Adapter for the test target's fixed, validated 128-byte snapshot.</summary>
    public sealed class DemoAdapter : IGameAdapter, IDisposable {
        private readonly IMemoryReader reader;
        private readonly MemorySchema schema;
        /// <summary>
        /// Base address of the 128-byte block in the target. pid and session are the identity the
        /// block must report about itself.
        /// </summary>
        private readonly ulong root;
        private readonly int pid;
        private readonly Guid session;
        public string Id { get { return "versus.demo.v1"; } }
        public Capability[] Capabilities {
            get {
                return new Capability[] {
                    new Capability("player.read", true, "Verified demo schema + process/session identity."),
                    new Capability("player.write", false, "This SDK build is read-only. Change demo values in the demo window.")
                };
            }
        }
        public DemoAdapter(IMemoryReader reader, MemorySchema schema, ulong root, int pid, Guid session) {
            // Rejects a null reader or schema, a pid below 1, an empty session and a zero root
            // before any read can happen.
            if (reader == null || schema == null || pid < 1 || session == Guid.Empty || root == 0) {
                throw new ArgumentException("Incomplete adapter identity.");
            }
            // Validated again because the schema may not have come from Load. Only a schema whose
            // id equals this adapter's Id and whose size is 128 is accepted.
            schema.Validate();
            if (schema.Id != Id || schema.Size != 128) {
                throw new InvalidDataException("Only the explicitly implemented demo-v1 protocol is supported.");
            }
            this.reader = reader;
            this.schema = schema;
            this.root = root;
            this.pid = pid;
            this.session = session;
        }
        public ReadResult<PlayerSnapshot> ReadPlayer() {
            try {
                // Throws when the schema lacks an int32 "sequence" field; the catch below reports
                // that as InvalidData.
                MemoryField seqField = schema.Field("sequence", "int32");
                // Ensures root plus the schema size fits in a ulong, so the address sums below
                // cannot wrap. For example, root = ulong.MaxValue - 100 with Size 128 fails here.
                if (root > ulong.MaxValue - (ulong)schema.Size) {
                    return ReadResult<PlayerSnapshot>.Fail(ReadStatus.InvalidAddress, "Root address overflows.", reader.Source);
                }
                // At most three attempts. An odd counter or a counter that moved during the read
                // spends one attempt, and after three such attempts the method returns Busy.
                for (int attempt = 0; attempt < 3; attempt++) {
                    ReadResult<byte[]> first = reader.Read(root + (ulong)seqField.Offset, 4);
                    if (!first.IsAvailable) {
                        // Reader failures pass through with the reader's own status, detail and
                        // source.
                        return ReadResult<PlayerSnapshot>.Fail(first.Status, first.Detail, first.Source);
                    }
                    int firstSeq = BitConverter.ToInt32(first.Value, 0);
                    // An odd counter means the target is mid-update, so the block is not read on
                    // this attempt.
                    if ((firstSeq & 1) != 0) {
                        continue;
                    }
                    ReadResult<byte[]> all = reader.Read(root, schema.Size);
                    if (!all.IsAvailable) {
                        return ReadResult<PlayerSnapshot>.Fail(all.Status, all.Detail, all.Source);
                    }
                    // The counter is read again after the block to find out whether a write
                    // happened during the block read.
                    ReadResult<byte[]> last = reader.Read(root + (ulong)seqField.Offset, 4);
                    if (!last.IsAvailable) {
                        return ReadResult<PlayerSnapshot>.Fail(last.Status, last.Detail, last.Source);
                    }
                    int lastSeq = BitConverter.ToInt32(last.Value, 0);
                    var d = new SnapshotDecoder(schema, all.Value);
                    // The counter before the read, inside the block and after the read must all be
                    // equal and even. For example, 6, 6, 6 is accepted, while first 6 and last 8
                    // means a write finished in between, so the loop retries.
                    if (firstSeq == lastSeq && firstSeq == d.Int32("sequence") && (lastSeq & 1) == 0) {
                        // Magic "VSRSLAB1", schema version 1, the stored size, the pid and the
                        // session bytes in Guid.ToByteArray order must all match. A mismatch
                        // returns BuildMismatch at once, with no retry.
                        if (!Enumerable.SequenceEqual(d.Bytes("magic"), Encoding.ASCII.GetBytes("VSRSLAB1")) ||
                            d.UInt32("schemaVersion") != 1 || d.Int32("size") != schema.Size || d.Int32("pid") != pid ||
                            !Enumerable.SequenceEqual(d.Bytes("session"), session.ToByteArray())) {
                            return ReadResult<PlayerSnapshot>.Fail(ReadStatus.BuildMismatch, "Protocol or process/session identity did not match.", reader.Source);
                        }
                        float speed = d.Float32("speed");
                        // Range check on speed, made safe by Float32 having already rejected NaN
                        // and infinities.
                        if (speed < 0 || speed > 100) {
                            return ReadResult<PlayerSnapshot>.Fail(ReadStatus.InvalidData, "Demo speed outside its 0-100 contract.", reader.Source);
                        }
                        // The name is decoded using the block's own nameLength. A length beyond
                        // the utf8 field throws, which the catch turns into InvalidData. The
                        // reported sequence is the verified counter.
                        return ReadResult<PlayerSnapshot>.Ok(
                            new PlayerSnapshot(d.Utf8("name", d.Int32("nameLength")), speed,
                                new Vector3Value(d.Float32("position.x"), d.Float32("position.y"), d.Float32("position.z")),
                                d.Int64("heartbeat"), lastSeq), reader.Source);
                    }
                }
                return ReadResult<PlayerSnapshot>.Fail(ReadStatus.Busy, "Target changed during the read; retry on the next interval.", reader.Source);
            } catch (Exception ex) {
                // Any exception, whether a schema lookup failure, invalid UTF-8, a non-finite
                // float or a throwing reader, becomes InvalidData carrying the exception message.
                return ReadResult<PlayerSnapshot>.Fail(ReadStatus.InvalidData, ex.Message, reader.Source);
            }
        }
        /// <summary>
        /// Disposing the adapter disposes the reader it was given, so the adapter owns that reader.
        /// </summary>
        public void Dispose() { reader.Dispose(); }
    }

    /// <summary>Narrow, independently versioned Roblox client. Stable fact: no guaranteed player-memory API.</summary>
    public sealed class RobloxAdapter : IGameAdapter, IDisposable {
        public string Id { get { return "roblox.diagnostics.v1"; } }
        public Capability[] Capabilities {
            get {
                return new Capability[] {
                    new Capability("process.inspect", true, "OS process/window metadata; access may still be denied."),
                    new Capability("memory.probe", true, "Verified image probe plus exact-build scheduler profiles; no player layout implied."),
                    new Capability("logs.tail", true, "Local log files; not a guaranteed game-state API."),
                    new Capability("overlay.draw", true, "Separate external window, not a Roblox UI modification."),
                    new Capability("player.read", false, "No live-validated Roblox player object layout is installed."),
                    new Capability("player.write", false, "No verified Roblox writer implemented."),
                    new Capability("ui.modify", false, "Roblox UI internals are not mapped."),
                    new Capability("lua.execute", false, "No executor or injection backend.")
                };
            }
        }
        public ReadResult<PlayerSnapshot> ReadPlayer() {
            // Returns Unsupported without touching memory, with the adapter Id as the source.
            return ReadResult<PlayerSnapshot>.Fail(ReadStatus.Unsupported, "No verified Roblox player-memory adapter is installed.", Id);
        }
        public void Dispose() { }
    }

    /// <summary>Local descriptor for the test target only.</summary>
    [DataContract]
    public sealed class DemoDescriptor {
        [DataMember]
        public int Pid;
        [DataMember]
        public long StartedUtcTicks;
        [DataMember]
        public string AddressHex;
        [DataMember]
        public string SessionId;
        [DataMember]
        public string ImageSha256;
        [DataMember]
        public string SchemaSha256;
        public void Save(string path) {
            // Writes to a sibling temporary file and then moves it into place, so the target path
            // never holds a half-written descriptor. CreateNew throws if the temporary file
            // already exists, and the two-argument File.Move throws if the target path exists.
            string temp = path + ".tmp";
            using (FileStream stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                new DataContractJsonSerializer(typeof(DemoDescriptor)).WriteObject(stream, this);
            }
            File.Move(temp, path);
        }
        public static DemoDescriptor Load(string path) {
            using (FileStream stream = File.OpenRead(path)) {
                // Files over 8192 bytes are rejected before parsing. Field contents are not
                // checked here.
                if (stream.Length > 8192) {
                    throw new InvalidDataException("Demo descriptor exceeds 8 KiB.");
                }
                return (DemoDescriptor)new DataContractJsonSerializer(typeof(DemoDescriptor)).ReadObject(stream);
            }
        }
    }

    /// <summary>One memory region as the system reported it. The fields are copied, not live.</summary>
    public sealed class MemoryRegionObservation {
        /// <summary>
        /// Setters are internal, so only code in this assembly fills these values.
        /// </summary>
        public ulong BaseAddress { get; internal set; }
        public ulong Size { get; internal set; }
        public uint Protection { get; internal set; }
        public uint Type { get; internal set; }
        public bool Readable { get; internal set; }
    }

    public static class MemoryReaderExtensions {
        /// <summary>
        /// Each helper reads a fixed width, passes failures through with their status, and decodes
        /// in host byte order.
        /// </summary>
        public static ReadResult<int> ReadInt32(this IMemoryReader reader, ulong address) {
            if (reader == null) throw new ArgumentNullException("reader");
            ReadResult<byte[]> r = reader.Read(address, 4);
            if (!r.IsAvailable) return ReadResult<int>.Fail(r.Status, r.Detail, r.Source);
            return ReadResult<int>.Ok(BitConverter.ToInt32(r.Value, 0), r.Source);
        }
        public static ReadResult<uint> ReadUInt32(this IMemoryReader reader, ulong address) {
            if (reader == null) throw new ArgumentNullException("reader");
            ReadResult<byte[]> r = reader.Read(address, 4);
            if (!r.IsAvailable) return ReadResult<uint>.Fail(r.Status, r.Detail, r.Source);
            return ReadResult<uint>.Ok(BitConverter.ToUInt32(r.Value, 0), r.Source);
        }
        public static ReadResult<ulong> ReadPointer64(this IMemoryReader reader, ulong address) {
            if (reader == null) throw new ArgumentNullException("reader");
            ReadResult<byte[]> r = reader.Read(address, 8);
            if (!r.IsAvailable) return ReadResult<ulong>.Fail(r.Status, r.Detail, r.Source);
            ulong value = BitConverter.ToUInt64(r.Value, 0);
            // The read succeeded, but 0 and any value with the top bit set are reported as
            // InvalidAddress rather than returned as a pointer.
            if (value == 0 || value > 0x7FFFFFFFFFFFFFFF) {
                return ReadResult<ulong>.Fail(ReadStatus.InvalidAddress, "Pointer is null or outside the supported 64-bit user address range.", r.Source);
            }
            return ReadResult<ulong>.Ok(value, r.Source);
        }
        public static ReadResult<float> ReadFloat32(this IMemoryReader reader, ulong address) {
            if (reader == null) throw new ArgumentNullException("reader");
            ReadResult<byte[]> r = reader.Read(address, 4);
            if (!r.IsAvailable) return ReadResult<float>.Fail(r.Status, r.Detail, r.Source);
            float value = BitConverter.ToSingle(r.Value, 0);
            // Non-finite floats become InvalidData, the same rule SnapshotDecoder applies.
            if (float.IsNaN(value) || float.IsInfinity(value)) {
                return ReadResult<float>.Fail(ReadStatus.InvalidData, "Float value is not finite.", r.Source);
            }
            return ReadResult<float>.Ok(value, r.Source);
        }
    }

    /// <summary>Local parser for an already-readable image; it is not an injector.</summary>
    public sealed class PortableExecutableObservation {
        public ulong ModuleBase { get; internal set; }
        public ushort Machine { get; internal set; }
        public ushort Sections { get; internal set; }
        public uint Timestamp { get; internal set; }
        public uint SizeOfImage { get; internal set; }
        public string Format { get; internal set; }
    }

    public static class PortableExecutableProbe {
        public static ReadResult<PortableExecutableObservation> Inspect(IMemoryReader reader, ulong moduleBase) {
            if (reader == null) throw new ArgumentNullException("reader");
            // The upper bound is 0x7FFFFFFFFFFFFFFF - 0x100000, so base plus a header offset of at
            // most 0x100000 - 96 plus the 96-byte read stays in range.
            if (moduleBase == 0 || moduleBase > 0x7FFFFFFFFFEFFFFF) {
                return ReadResult<PortableExecutableObservation>.Fail(ReadStatus.InvalidAddress, "Module base is outside the supported range.", "Windows.InMemoryPE");
            }
            ReadResult<byte[]> dos = reader.Read(moduleBase, 64);
            if (!dos.IsAvailable) return ReadResult<PortableExecutableObservation>.Fail(dos.Status, dos.Detail, dos.Source);
            if (dos.Value[0] != (byte)'M' || dos.Value[1] != (byte)'Z') {
                return ReadResult<PortableExecutableObservation>.Fail(ReadStatus.InvalidData, "In-memory DOS signature did not match MZ.", "Windows.InMemoryPE");
            }
            // The 32-bit value at 0x3C of the DOS header is the file offset of the NT headers in
            // the PE format.
            int offset = BitConverter.ToInt32(dos.Value, 0x3c);
            // The offset must lie past the 64-byte DOS header and leave room for a 96-byte read
            // inside the first 1 MiB of the image.
            if (offset < 64 || offset > 0x100000 - 96) {
                return ReadResult<PortableExecutableObservation>.Fail(ReadStatus.InvalidData, "In-memory PE header offset is outside the allowed range.", "Windows.InMemoryPE");
            }
            ReadResult<byte[]> nt = reader.Read(moduleBase + (ulong)offset, 96);
            if (!nt.IsAvailable) return ReadResult<PortableExecutableObservation>.Fail(nt.Status, nt.Detail, nt.Source);
            if (nt.Value[0] != (byte)'P' || nt.Value[1] != (byte)'E' || nt.Value[2] != 0 || nt.Value[3] != 0) {
                return ReadResult<PortableExecutableObservation>.Fail(ReadStatus.InvalidData, "In-memory NT signature did not match PE.", "Windows.InMemoryPE");
            }
            // Offsets follow the PE layout: Machine at 4, section count at 6, timestamp at 8,
            // optional header size at 20 and optional header Magic at 24. SizeOfImage sits at 80,
            // which is 24 plus 56.
            ushort machine = BitConverter.ToUInt16(nt.Value, 4);
            ushort sections = BitConverter.ToUInt16(nt.Value, 6);
            ushort optionalSize = BitConverter.ToUInt16(nt.Value, 20);
            ushort magic = BitConverter.ToUInt16(nt.Value, 24);
            uint image = BitConverter.ToUInt32(nt.Value, 80);
            // 0x8664 is the x64 machine type and 0x20B is the PE32+ magic. An optional header of
            // at least 60 bytes reaches the end of SizeOfImage.
            if (machine != 0x8664 || sections < 1 || sections > 96 || optionalSize < 60 || magic != 0x20B || image < 0x1000) {
                return ReadResult<PortableExecutableObservation>.Fail(ReadStatus.InvalidData, "In-memory image is not a valid x64 PE32+ module.", "Windows.InMemoryPE");
            }
            // Successes and this probe's own failures report the fixed source
            // "Windows.InMemoryPE", while reader failures keep the reader's source.
            return ReadResult<PortableExecutableObservation>.Ok(new PortableExecutableObservation { ModuleBase = moduleBase, Machine = machine, Sections = sections, Timestamp = BitConverter.ToUInt32(nt.Value, 8), SizeOfImage = image, Format = "PE32+ x64" }, "Windows.InMemoryPE");
        }
    }

    /// <summary>Observational data from OS inspection only. It requires no injected code.</summary>
    [DataContract]
    public sealed class ProcessObservation {
        [DataMember]
        public int Pid { get; internal set; }
        [DataMember]
        public string Name { get; internal set; }
        [DataMember]
        public string ImagePath { get; internal set; }
        [DataMember]
        public string FileVersion { get; internal set; }
        [DataMember]
        public long WindowHandle { get; internal set; }
        [DataMember]
        public long? WorkingSetBytes { get; internal set; }
        [DataMember]
        public DateTime? StartedUtc { get; internal set; }
        [DataMember]
        public string UnavailableFields { get; internal set; }
    }

    public static class ProcessInspector {
        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error return the error from these calls.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder path, ref uint count);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        public static ReadResult<ProcessObservation> Inspect(int pid) {
            // Any non-Windows platform returns Unsupported before any process API is called.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) {
                return ReadResult<ProcessObservation>.Fail(ReadStatus.Unsupported, "Windows backend required.", "Windows.ProcessMetadata");
            }
            try {
                // GetProcessById throws ArgumentException when no process has this id, which the
                // catch below reports as ProcessExited.
                using (Process live = Process.GetProcessById(pid)) {
                    var observation = new ProcessObservation { Pid = pid, Name = "", ImagePath = "", FileVersion = "", UnavailableFields = "" };
                    // The process state is refreshed before HasExited is checked, so a process
                    // that has already exited returns ProcessExited and not partial data.
                    live.Refresh();
                    if (live.HasExited) {
                        return ReadResult<ProcessObservation>.Fail(ReadStatus.ProcessExited, "Process has exited.", "Windows.ProcessMetadata");
                    }
                    // Each property is read in its own try, so one denied property does not fail
                    // the whole observation. The failure is appended to UnavailableFields as
                    // "Label: message ".
                    try { observation.Name = live.ProcessName; } catch (Exception ex) { observation.UnavailableFields += "Name: " + ex.Message + " "; }
                    try { observation.WindowHandle = live.MainWindowHandle.ToInt64(); } catch (Exception ex) { observation.UnavailableFields += "Window: " + ex.Message + " "; }
                    try { observation.StartedUtc = live.StartTime.ToUniversalTime(); } catch (Exception ex) { observation.UnavailableFields += "Start time: " + ex.Message + " "; }
                    try { observation.WorkingSetBytes = live.WorkingSet64; } catch (Exception ex) { observation.UnavailableFields += "Working set: " + ex.Message + " "; }

                    IntPtr handle = OpenProcess(0x1000, false, pid); // PROCESS_QUERY_LIMITED_INFORMATION
                    if (handle == IntPtr.Zero) {
                        observation.UnavailableFields += "Image path: " + new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message + " ";
                    } else {
                        try {
                            // A 32768-character buffer. size goes in as the capacity and the call
                            // updates it to the length written.
                            var path = new StringBuilder(32768);
                            uint size = (uint)path.Capacity;
                            if (QueryFullProcessImageName(handle, 0, path, ref size)) {
                                observation.ImagePath = path.ToString();
                            } else {
                                observation.UnavailableFields += "Image path: " + new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message + " ";
                            }
                        } finally { CloseHandle(handle); }
                    }
                    try {
                        // The file version is read only when an image path was obtained, and a
                        // null version becomes "".
                        if (observation.ImagePath.Length > 0) observation.FileVersion = FileVersionInfo.GetVersionInfo(observation.ImagePath).FileVersion ?? "";
                    } catch (Exception ex) { observation.UnavailableFields += "File version: " + ex.Message + " "; }
                    // Returns success even when some fields could not be read, so callers check
                    // UnavailableFields.
                    return ReadResult<ProcessObservation>.Ok(observation, "Windows.ProcessMetadata");
                }
            } catch (ArgumentException ex) {
                return ReadResult<ProcessObservation>.Fail(ReadStatus.ProcessExited, ex.Message, "Windows.ProcessMetadata");
            } catch (System.ComponentModel.Win32Exception ex) {
                // Win32 error 5 is access denied and maps to AccessDenied. Every other Win32 error
                // maps to PlatformUnavailable.
                return ReadResult<ProcessObservation>.Fail(ex.NativeErrorCode == 5 ? ReadStatus.AccessDenied : ReadStatus.PlatformUnavailable, ex.Message, "Windows.ProcessMetadata");
            } catch (Exception ex) {
                // Any other exception becomes Unavailable with its message.
                return ReadResult<ProcessObservation>.Fail(ReadStatus.Unavailable, ex.Message, "Windows.ProcessMetadata");
            }
        }
    }
}
