/*
 * Exercises Versus.Runtime against a 4096-byte unmanaged buffer whose own address serves as the
 * read address, so pointers written into it through At resolve back into the buffer. The tests
 * cover memory-schema validation and SnapshotDecoder, DemoAdapter's consistency checks, the
 * executable-header probe, and build-profile loading and matching. They also cover the scheduler
 * and local-player probes, which walk an object graph laid out by WriteWorld, and DemoDescriptor
 * save and load. Alloc hands out 16-byte-aligned blocks from the next cursor, and WriteWorld
 * records where the scheduler and first job sit so a test can break them afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Text;
using Versus.Runtime;
using Xunit;

namespace Versus.Tests;

/// <summary>Runtime jobs on fake memory: one unmanaged buffer read through OwnedBufferReader.</summary>
public sealed class RuntimeTests : IDisposable
{
    private const int MemorySize = 4096;
    private static readonly string DemoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schemas", "versus.demo.v1.json");
    /// <summary>
    /// AllocHGlobal leaves the contents undefined. The constructor zeroes all 4096 bytes, so any
    /// field a test does not write reads as 0, including null pointers.
    /// </summary>
    private readonly IntPtr memory = Marshal.AllocHGlobal(MemorySize);
    private readonly object gate = new object();
    private readonly string folder = Path.Combine(Path.GetTempPath(), "versus-runtime-" + Guid.NewGuid().ToString("N"));
    private readonly MemorySchema demo = MemorySchema.Load(DemoPath);
    private readonly Guid session = Guid.NewGuid();
    /// <summary>
    /// next is the allocation cursor for Alloc; schedulerAt and firstJobAt are buffer offsets that
    /// WriteWorld sets.
    /// </summary>
    private int next, schedulerAt, firstJobAt;

    public RuntimeTests()
    {
        Marshal.Copy(new byte[MemorySize], 0, memory, MemorySize);
        Directory.CreateDirectory(folder);
    }

    public void Dispose()
    {
        Marshal.FreeHGlobal(memory);
        Directory.Delete(folder, true);
    }

    private ulong Base => unchecked((ulong)memory.ToInt64());
    /// <summary>
    /// Turns a buffer offset into the address the reader accepts; every pointer stored in the
    /// buffer is written this way.
    /// </summary>
    private ulong At(int offset) => Base + (ulong)offset;
    private OwnedBufferReader Reader() => new OwnedBufferReader(memory, MemorySize, gate);
    private void Put(int offset, byte[] value) => Marshal.Copy(value, 0, memory + offset, value.Length);
    private void Put64(int offset, ulong value) => Put(offset, BitConverter.GetBytes(value));
    private static byte[] Floats(params float[] values) => values.SelectMany(value => BitConverter.GetBytes(value)).ToArray();
    private RobloxMemoryProfile LoadProfile(string text = Profile) => RobloxMemoryProfile.Load(WriteFile("profile.json", text));

    private string WriteFile(string name, string text)
    {
        string path = Path.Combine(folder, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Every edit must make the load throw InvalidDataException. Moving the name to 70 makes its 60
    /// bytes end at 130, beyond the 128-byte size, and the padding string is 70000 characters long.
    /// </summary>
    [Theory]
    [InlineData("\"little\"", "\"big\"")]
    [InlineData("68, \"length\": 60", "60, \"length\": 60")]       // overlaps position.z
    [InlineData("68, \"length\": 60", "70, \"length\": 60")]       // past the end
    [InlineData("12, \"length\": 4", "12, \"length\": 2")]         // int32 of 2 bytes
    [InlineData("\"uint32\"", "\"uint16\"")]
    [InlineData("\"id\": \"pid\"", "\"id\": \"size\"")]
    [InlineData("\"fields\"", "\"padding\": \"{pad}\", \"fields\"")]   // over 64 KiB
    public void ASchemaWithAnInvalidLayoutIsRejected(string from, string to)
    {
        string text = File.ReadAllText(DemoPath);
        to = to.Replace("{pad}", new string('x', 70000));
        Assert.Throws<InvalidDataException>(() => MemorySchema.Load(WriteFile("schema.json", text.Replace(from, to))));
    }

    [Fact]
    public void TheDecoderReadsEachFieldAndRejectsBadValues()
    {
        // 128 bytes is the demo layout's size. Speed is at 48, position.x at 52 (NaN here) and the
        // name at 68; "Adaé" is five UTF-8 bytes because é takes two.
        var bytes = new byte[128];
        Floats(12.5f, float.NaN).CopyTo(bytes, 48);
        Encoding.UTF8.GetBytes("Ada\u00e9").CopyTo(bytes, 68);
        var decoder = new SnapshotDecoder(demo, bytes);
        Assert.Equal(12.5f, decoder.Float32("speed"));
        Assert.Equal("Ada\u00e9", decoder.Utf8("name", 5));
        // A NaN float is refused, as are reading a float32 field as int32 and asking for more name
        // bytes than the 60-byte field holds.
        Assert.Throws<InvalidDataException>(() => decoder.Float32("position.x"));
        Assert.Throws<InvalidDataException>(() => decoder.Int32("speed"));
        Assert.Throws<InvalidDataException>(() => decoder.Utf8("name", 61));
        Assert.ThrowsAny<ArgumentException>(() => decoder.Utf8("name", 4));   // cuts the two-byte é
        // A buffer one byte short of the layout is refused when the decoder is built.
        Assert.Throws<InvalidDataException>(() => new SnapshotDecoder(demo, new byte[127]));
    }

    // The demo layout: magic, version, size, pid, sequence, session, heartbeat, speed, position,
    // name length and name.
    private void WriteDemo(int sequence, int pid, float speed, Guid id)
    {
        // Offsets: the magic fills 0–7. The int32 version 1, size 128, pid and sequence follow at
        // 8, 12, 16 and 20, and the session GUID is at 24. The 64-bit heartbeat 77 is at 40, speed
        // and the three position floats start at 48, the name length 4 is at 64, and the name is
        // at 68.
        Put(0, Encoding.ASCII.GetBytes("VSRSLAB1"));
        Put(8, new[] { 1, 128, pid, sequence }.SelectMany(BitConverter.GetBytes).ToArray());
        Put(24, id.ToByteArray());
        Put64(40, 77);
        Put(48, Floats(speed, 1f, 2f, -3f));
        Put(64, BitConverter.GetBytes(4));
        Put(68, Encoding.UTF8.GetBytes("Demo"));
    }

    [Fact]
    public void TheDemoAdapterReadsAConsistentSnapshot()
    {
        WriteDemo(6, 4242, 16f, session);
        // The adapter is told to expect pid 4242 and this test's session, which match what
        // WriteDemo put in memory.
        using var adapter = new DemoAdapter(Reader(), demo, Base, 4242, session);
        ReadResult<PlayerSnapshot> read = adapter.ReadPlayer();
        Assert.True(read.IsAvailable, read.Detail);
        Assert.Equal("Demo", read.Value.Name);
        Assert.Equal("(1.00, 2.00, -3.00)", read.Value.Position.ToString());
        Assert.Equal(77L, read.Value.Heartbeat);
    }

    /// <summary>
    /// A pid of 4243 or a different session GUID gives BuildMismatch. Speed is bounded above at 100
    /// inclusive, so 100.5 is InvalidData.
    /// </summary>
    [Theory]
    [InlineData(7, 4242, 16f, false, false, ReadStatus.Busy)]           // odd: mid-update
    [InlineData(6, 4242, 16f, false, true, ReadStatus.Busy)]            // changes on every read
    [InlineData(6, 4243, 16f, false, false, ReadStatus.BuildMismatch)]
    [InlineData(6, 4242, 16f, true, false, ReadStatus.BuildMismatch)]
    [InlineData(6, 4242, 100f, false, false, ReadStatus.Available)]     // inclusive bound
    [InlineData(6, 4242, 100.5f, false, false, ReadStatus.InvalidData)]
    public void ReadingThePlayerChecksSequenceIdentityAndSpeed(int sequence, int pid, float speed, bool otherSession, bool changing, ReadStatus expected)
    {
        WriteDemo(sequence, pid, speed, otherSession ? Guid.NewGuid() : session);
        IMemoryReader reader = Reader();
        int bumps = sequence;
        // The sequence field sits at offset 20. Each block read over 4 bytes adds 2 to it, so it
        // stays even and only the change between reads makes the adapter answer Busy.
        if (changing) reader = new ChangingReader(reader, () => Put(20, BitConverter.GetBytes(bumps += 2)));
        using var adapter = new DemoAdapter(reader, demo, Base, 4242, session);
        Assert.Equal(expected, adapter.ReadPlayer().Status);
    }

    /// <summary>
    /// Wraps a reader and runs afterBlock once each read of more than 4 bytes has returned or
    /// thrown; shorter reads pass through untouched.
    /// </summary>
    private sealed class ChangingReader(IMemoryReader inner, Action afterBlock) : IMemoryReader
    {
        public string Source => inner.Source;
        public ReadResult<byte[]> Read(ulong address, int length)
        {
            try { return inner.Read(address, length); }
            finally { if (length > 4) afterBlock(); }
        }
        public void Dispose() => inner.Dispose();
    }

    // Fake x64 image header at offset 0 (timestamp 1234, 4096 bytes), then a small Roblox-like
    // object graph from 0x200 with the offsets of Profile below; none are real client offsets.
    private void WriteImage(ushort machine = 0x8664)
    {
        // e_lfanew at 0x3C points to the PE signature at 0x40. The COFF header follows with the
        // machine, six sections and the timestamp, then a 240-byte optional header whose magic is
        // at 0x58 and whose SizeOfImage is at 0x90.
        Put(0, Encoding.ASCII.GetBytes("MZ"));
        Put(0x3C, BitConverter.GetBytes(0x40));
        Put(0x40, Encoding.ASCII.GetBytes("PE\0\0"));
        Put(0x44, BitConverter.GetBytes(machine));
        Put(0x46, BitConverter.GetBytes((ushort)6));
        Put(0x48, BitConverter.GetBytes(1234u));
        Put(0x54, BitConverter.GetBytes((ushort)240));
        Put(0x58, BitConverter.GetBytes((ushort)0x20B));
        Put(0x90, BitConverter.GetBytes(4096u));
    }

    private const string Sha = "00112233445566778899aabbccddeeff00112233445566778899aabbccddeeff";
    /// <summary>
    /// WriteWorld mirrors these offsets. The scheduler address is stored at 256 (0x100), and a
    /// scheduler holds the job array's begin and end at 16 and 24. Job entries are 16 bytes with
    /// the job's address first, and a job's name string is at 32 and its data model at 64.
    /// Instances have a name pointer at 8 and a child list at 16.
    /// </summary>
    private const string Profile = "{\"id\":\"fake.test\",\"buildFolder\":\"version-0123\",\"fileVersion\":\"0.1.2.3\","
        + "\"imageFileName\":\"RobloxPlayerBeta.exe\",\"imageSha256\":\"" + Sha + "\",\"imageTimestamp\":1234,"
        + "\"imageSize\":4096,\"schedulerPointer\":256,\"schedulerJobsBegin\":16,\"schedulerJobsEnd\":24,"
        + "\"jobEntrySize\":16,\"jobName\":32,\"dataModelJobName\":\"GameJob\",\"jobDataModel\":64,"
        + "\"dataModelPlaceId\":32,\"instanceName\":8,\"instanceChildren\":16,\"childEntrySize\":16,"
        + "\"playersLocalPlayer\":48,\"playerUserId\":56,\"playerCharacter\":64,\"humanoidHealth\":48,"
        + "\"humanoidWalkSpeed\":52,\"partPrimitive\":48,\"primitivePosition\":16}";

    /// <summary>
    /// Returns the cursor and advances it by the size rounded up to 16, so Alloc(20) takes 32 bytes
    /// and every block stays 16-aligned.
    /// </summary>
    private int Alloc(int size) { int at = next; next += (size + 15) & ~15; return at; }

    // A 64-bit MSVC std::string: inline below 16 bytes, otherwise a pointer to the text.
    private int Text(int at, string value)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(value);
        // "Heartbeat" (9 bytes) stays inline, while "AVeryLongPlayerName" (19 bytes) goes to its
        // own block, and that block's address replaces the text. The length is written at +16 and
        // the capacity, never below 15, at +24.
        if (bytes.Length < 16) Put(at, bytes);
        else { int heap = Alloc(bytes.Length); Put(heap, bytes); Put64(at, At(heap)); }
        Put64(at + 16, (ulong)bytes.Length);
        Put64(at + 24, (ulong)Math.Max(15, bytes.Length));
        return at;
    }

    /// <summary>
    /// Lays out a 96-byte instance with its name string behind the pointer at +8. With children,
    /// +16 points to a begin/end pair that spans an array of 16-byte entries, each starting with a
    /// child's address; a leaf leaves +16 as 0.
    /// </summary>
    private int Instance(string name, params int[] children)
    {
        int at = Alloc(96);
        Put64(at + 8, At(Text(Alloc(32), name)));
        if (children.Length == 0) return at;
        int list = Alloc(16), array = Alloc(children.Length * 16);
        for (int i = 0; i < children.Length; i++) Put64(array + i * 16, At(children[i]));
        Put64(list, At(array));
        Put64(list + 8, At(array + children.Length * 16));
        Put64(at + 16, At(list));
        return at;
    }

    private void WriteWorld(ulong place, bool character = true, bool rootPart = true)
    {
        // Resetting the cursor to 0x200 keeps objects clear of the image header and of the
        // scheduler pointer at 0x100, and makes each call build the same layout.
        next = 0x200;
        WriteImage();
        int humanoid = Instance("Humanoid");
        Put(humanoid + 48, Floats(75f, 16f));
        int root = Instance("HumanoidRootPart"), primitive = Alloc(32);
        Put(primitive + 16, Floats(10f, 4.5f, -8f));
        Put64(root + 48, At(primitive));
        int model = rootPart ? Instance("Builder", humanoid, root) : Instance("Builder", humanoid);
        int player = Instance("AVeryLongPlayerName");
        Put64(player + 56, 42);
        // Without a character, the player's character pointer is 0; without a root part, the model
        // holds only the humanoid.
        Put64(player + 64, character ? At(model) : 0);
        int players = Instance("Players");
        Put64(players + 48, At(player));
        // The data model has two children, Workspace and Players, and its place id goes at +32.
        int dataModel = Instance("Game", Instance("Workspace"), players);
        Put64(dataModel + 32, place);
        int game = Alloc(96), jobs = Alloc(32);
        Text((firstJobAt = Alloc(96)) + 32, "Heartbeat");
        Text(game + 32, "GameJob");
        Put64(game + 64, At(dataModel));
        Put64(jobs, At(firstJobAt));
        Put64(jobs + 16, At(game));
        // The job array holds two entries, Heartbeat first, so its end is jobs + 32. The scheduler
        // stores begin at +16 and end at +24, and the scheduler's address goes at 0x100.
        Put64((schedulerAt = Alloc(32)) + 16, At(jobs));
        Put64(schedulerAt + 24, At(jobs + 32));
        Put64(0x100, At(schedulerAt));
    }

    [Fact]
    public void TheExecutableProbeReadsX64HeadersAndRejectsOthers()
    {
        WriteImage();
        using var reader = Reader();
        var image = PortableExecutableProbe.Inspect(reader, Base);
        Assert.True(image.IsAvailable, image.Detail);
        Assert.Equal(1234u, image.Value.Timestamp);
        Assert.Equal(4096u, image.Value.SizeOfImage);
        // A different machine value, and then a missing MZ signature, must each yield InvalidData
        // rather than an exception.
        WriteImage(machine: 0x14C);
        Assert.Equal(ReadStatus.InvalidData, PortableExecutableProbe.Inspect(reader, Base).Status);
        Put(0, new byte[2]);
        Assert.Equal(ReadStatus.InvalidData, PortableExecutableProbe.Inspect(reader, Base).Status);
    }

    [Fact]
    public void AProfileMatchesOnlyTheExactBuildIdentity()
    {
        var profile = LoadProfile();
        WriteImage();
        using var reader = Reader();
        // The image name is passed in lower case and the hash in upper case, so both comparisons
        // ignore case. A folder, version, hash or image timestamp that differs by one character or
        // unit fails.
        bool Matches(string folder, string version, string sha) =>
            profile.Matches(folder, version, "robloxplayerbeta.exe", sha, PortableExecutableProbe.Inspect(reader, Base).Value);
        Assert.Equal("fake.test", profile.Id);
        Assert.True(Matches("version-0123", "0.1.2.3", Sha.ToUpperInvariant()));
        Assert.False(Matches("version-0124", "0.1.2.3", Sha));
        Assert.False(Matches("version-0123", "0.1.2.4", Sha));
        Assert.False(Matches("version-0123", "0.1.2.3", Sha.Replace('f', 'e')));
        Put(0x48, BitConverter.GetBytes(1235u));   // image timestamp
        Assert.False(Matches("version-0123", "0.1.2.3", Sha));
    }

    /// <summary>
    /// The cases are a non-hex image hash, a scheduler pointer at 4092 whose 8 bytes would end past
    /// the 4096-byte image size, and a job-name offset of 65536. Replace also sets both entry sizes
    /// to 12, since it changes every match. Removing the id fails already in deserialization, with
    /// SerializationException.
    /// </summary>
    [Theory]
    [InlineData("256\":\"00", "256\":\"zz", typeof(InvalidDataException))]
    [InlineData("256,", "4092,", typeof(InvalidDataException))]
    [InlineData("\"jobName\":32", "\"jobName\":65536", typeof(InvalidDataException))]
    [InlineData("Size\":16", "Size\":12", typeof(InvalidDataException))]
    [InlineData("\"id\":\"fake.test\",", "", typeof(SerializationException))]
    public void AnInvalidProfileFileIsRejected(string from, string to, Type expected)
    {
        Assert.Throws(expected, () => LoadProfile(Profile.Replace(from, to)));
    }

    [Fact]
    public void TheProbesReadTheSchedulerAndTheLocalPlayer()
    {
        WriteWorld(place: 99);
        var profile = LoadProfile();
        using var reader = Reader();
        var scheduler = RobloxSchedulerProbe.Inspect(reader, Base, profile);
        Assert.True(scheduler.IsAvailable, scheduler.Detail);
        // Job names come back in array order, and with place id 99 the state is InGameDataModel.
        Assert.Equal(new[] { "Heartbeat", "GameJob" }, scheduler.Value.JobNames);
        Assert.Equal("InGameDataModel", scheduler.Value.State);
        var player = RobloxPlayerProbe.Inspect(reader, Base, profile, 99);
        Assert.True(player.IsAvailable, player.Detail);
        Assert.Equal("AVeryLongPlayerName", player.Value.Name);
        Assert.Equal(42L, player.Value.UserId);
        Assert.Equal("(10.00, 4.50, -8.00)", player.Value.Position.ToString());
        Assert.Equal(75f, player.Value.Health);
        Assert.Equal(16f, player.Value.WalkSpeed);
        Assert.Equal(2, player.Value.DataModelChildren);
    }

    [Theory]
    [InlineData(0UL, true, true, 0UL, ReadStatus.Unavailable)]              // no place loaded yet
    [InlineData(99UL, false, true, 99UL, ReadStatus.WaitingForCharacter)]
    [InlineData(99UL, true, false, 99UL, ReadStatus.WaitingForCharacter)]   // still spawning
    [InlineData(99UL, true, true, 100UL, ReadStatus.InvalidData)]           // place mismatch
    public void ThePlayerProbeReportsWhyNoPlayerWasRead(ulong place, bool character, bool rootPart, ulong expectedPlace, ReadStatus expected)
    {
        WriteWorld(place, character, rootPart);
        var profile = LoadProfile();
        using var reader = Reader();
        // An expectedPlace of 0 is passed as null, so the place-0 case runs the probe without a
        // required place.
        Assert.Equal(expected, RobloxPlayerProbe.Inspect(reader, Base, profile, expectedPlace == 0 ? null : expectedPlace).Status);
        // With place 0 the scheduler probe still succeeds and reports that it waits for the
        // in-game data model.
        if (place == 0) Assert.Equal("WaitingForInGameDataModel", RobloxSchedulerProbe.Inspect(reader, Base, profile).Value.State);
    }

    [Theory]
    [InlineData("scheduler", ReadStatus.InvalidAddress)]    // null scheduler pointer
    [InlineData("jobs", ReadStatus.InvalidData)]            // job array begins after its end
    [InlineData("name", ReadStatus.InvalidData)]            // job name longer than the cap
    public void TheSchedulerProbeFailsInsteadOfThrowingOnBrokenMemory(string broken, ReadStatus expected)
    {
        WriteWorld(place: 99);
        var profile = LoadProfile();
        // The breakages are a null pointer at 0x100, and a job-array begin one past the buffer,
        // which lies after the end pointer. The third sets the first job name's length field, at
        // +16 of its string, to 5000.
        if (broken == "scheduler") Put64(0x100, 0);
        if (broken == "jobs") Put64(schedulerAt + 16, At(MemorySize));
        if (broken == "name") Put64(firstJobAt + 32 + 16, 5000);
        using var reader = Reader();
        Assert.Equal(expected, RobloxSchedulerProbe.Inspect(reader, Base, profile).Status);
    }

    [Fact]
    public void ADemoDescriptorIsSavedOnceAndLoadsBack()
    {
        string path = Path.Combine(folder, "demo.json");
        new DemoDescriptor { Pid = 4242, StartedUtcTicks = 5, AddressHex = "0x10", SessionId = session.ToString(), ImageSha256 = Sha, SchemaSha256 = Sha }.Save(path);
        DemoDescriptor loaded = DemoDescriptor.Load(path);
        Assert.Equal(4242, loaded.Pid);
        Assert.Equal(session.ToString(), loaded.SessionId);
        Assert.ThrowsAny<IOException>(() => new DemoDescriptor().Save(path));   // never overwritten
        // A file of 8193 bytes is refused even though it holds only whitespace.
        Assert.Throws<InvalidDataException>(() => DemoDescriptor.Load(WriteFile("big.json", new string(' ', 8193))));
    }
}
