using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Versus.Runtime {
    /// <summary>
    /// Exact-build layout for one Roblox client, read from a local JSON file. Every identity field
    /// must match the running executable before any offset is followed. No profile ships with the
    /// runtime, and no offsets of a real client are known here. Offsets are byte distances: the
    /// scheduler pointer from the module base, all others from the start of the object they name.
    /// </summary>
    [DataContract]
    public sealed class RobloxMemoryProfile {
        [DataMember(Name = "id", IsRequired = true)]
        public string Id;
        [DataMember(Name = "buildFolder", IsRequired = true)]
        public string BuildFolder;
        [DataMember(Name = "fileVersion", IsRequired = true)]
        public string FileVersion;
        [DataMember(Name = "imageFileName", IsRequired = true)]
        public string ImageFileName;
        [DataMember(Name = "imageSha256", IsRequired = true)]
        public string ImageSha256;
        [DataMember(Name = "imageTimestamp", IsRequired = true)]
        public uint ImageTimestamp;
        [DataMember(Name = "imageSize", IsRequired = true)]
        public uint ImageSize;
        /// <summary>Module offset of the global pointer to the task scheduler.</summary>
        [DataMember(Name = "schedulerPointer", IsRequired = true)]
        public int SchedulerPointer;
        /// <summary>Begin and end pointers of the scheduler's job array.</summary>
        [DataMember(Name = "schedulerJobsBegin", IsRequired = true)]
        public int SchedulerJobsBegin;
        [DataMember(Name = "schedulerJobsEnd", IsRequired = true)]
        public int SchedulerJobsEnd;
        /// <summary>Bytes per job entry; each entry starts with the job pointer.</summary>
        [DataMember(Name = "jobEntrySize", IsRequired = true)]
        public int JobEntrySize;
        /// <summary>Inline string holding the job's name.</summary>
        [DataMember(Name = "jobName", IsRequired = true)]
        public int JobName;
        /// <summary>Name of the job that holds the in-game data model.</summary>
        [DataMember(Name = "dataModelJobName", IsRequired = true)]
        public string DataModelJobName;
        [DataMember(Name = "jobDataModel", IsRequired = true)]
        public int JobDataModel;
        /// <summary>Unsigned 64-bit place id; 0 while no place is loaded.</summary>
        [DataMember(Name = "dataModelPlaceId", IsRequired = true)]
        public int DataModelPlaceId;
        /// <summary>Pointer to the instance's name string.</summary>
        [DataMember(Name = "instanceName", IsRequired = true)]
        public int InstanceName;
        /// <summary>Pointer to the children list, which holds begin and end pointers.</summary>
        [DataMember(Name = "instanceChildren", IsRequired = true)]
        public int InstanceChildren;
        [DataMember(Name = "childEntrySize", IsRequired = true)]
        public int ChildEntrySize;
        [DataMember(Name = "playersLocalPlayer", IsRequired = true)]
        public int PlayersLocalPlayer;
        [DataMember(Name = "playerUserId", IsRequired = true)]
        public int PlayerUserId;
        [DataMember(Name = "playerCharacter", IsRequired = true)]
        public int PlayerCharacter;
        [DataMember(Name = "humanoidHealth", IsRequired = true)]
        public int HumanoidHealth;
        [DataMember(Name = "humanoidWalkSpeed", IsRequired = true)]
        public int HumanoidWalkSpeed;
        [DataMember(Name = "partPrimitive", IsRequired = true)]
        public int PartPrimitive;
        /// <summary>Three float32 values X, Y, Z.</summary>
        [DataMember(Name = "primitivePosition", IsRequired = true)]
        public int PrimitivePosition;

        public static RobloxMemoryProfile Load(string path) {
            using (FileStream stream = File.OpenRead(path)) {
                // As with schemas, the size is checked before parsing.
                if (stream.Length > 64 * 1024) {
                    throw new InvalidDataException("Profile exceeds 64 KiB.");
                }
                var profile = (RobloxMemoryProfile)new DataContractJsonSerializer(typeof(RobloxMemoryProfile)).ReadObject(stream)
                    ?? throw new InvalidDataException("Empty profile.");
                profile.Validate();
                return profile;
            }
        }

        public void Validate() {
            if (string.IsNullOrWhiteSpace(Id) || string.IsNullOrWhiteSpace(BuildFolder) || string.IsNullOrWhiteSpace(FileVersion)
                || string.IsNullOrWhiteSpace(ImageFileName) || ImageSha256 == null || ImageSha256.Length != 64
                || !ImageSha256.All(Uri.IsHexDigit) || ImageSize < 0x1000) {
                throw new InvalidDataException("Invalid profile identity.");
            }
            if (string.IsNullOrEmpty(DataModelJobName) || Encoding.UTF8.GetByteCount(DataModelJobName) > RobloxMemoryWalk.MaximumName) {
                throw new InvalidDataException("Invalid data model job name.");
            }
            // The scheduler pointer must lie inside the image; with an image of 0x1000 bytes the
            // largest offset is 0xFF8.
            if (SchedulerPointer < 0 || (uint)SchedulerPointer > ImageSize - 8) {
                throw new InvalidDataException("Scheduler pointer lies outside the image.");
            }
            // Object offsets stay below 64 KiB, so base + offset cannot wrap for any pointer that
            // ReadPointer64 accepts.
            foreach (int offset in new[] { SchedulerJobsBegin, SchedulerJobsEnd, JobName, JobDataModel, DataModelPlaceId, InstanceName,
                InstanceChildren, PlayersLocalPlayer, PlayerUserId, PlayerCharacter, HumanoidHealth, HumanoidWalkSpeed, PartPrimitive, PrimitivePosition }) {
                if (offset < 0 || offset >= 0x10000) {
                    throw new InvalidDataException("Profile offset outside 0 to 0xFFFF.");
                }
            }
            foreach (int size in new[] { JobEntrySize, ChildEntrySize }) {
                if (size < 8 || size > 256 || size % 8 != 0) {
                    throw new InvalidDataException("Entry size must be a multiple of 8 from 8 to 256.");
                }
            }
        }

        public bool Matches(string buildFolder, string fileVersion, string imageFileName, string imageSha256, PortableExecutableObservation image) {
            // File names and hex digests compare without case, as Windows and WindowsMemoryReader
            // treat them; the build folder and version compare exactly.
            return image != null
                && string.Equals(BuildFolder, buildFolder, StringComparison.Ordinal)
                && string.Equals(FileVersion, fileVersion, StringComparison.Ordinal)
                && string.Equals(ImageFileName, imageFileName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(ImageSha256, imageSha256, StringComparison.OrdinalIgnoreCase)
                && ImageTimestamp == image.Timestamp && ImageSize == image.SizeOfImage;
        }
    }

    public sealed class RobloxSchedulerObservation {
        public int JobCount { get; internal set; }
        public string[] JobNames { get; internal set; }
        /// <summary>"InGameDataModel", or "WaitingForInGameDataModel" while no place is loaded.</summary>
        public string State { get; internal set; }
    }

    public sealed class RobloxPlayerObservation {
        public string Name { get; internal set; }
        public long UserId { get; internal set; }
        public Vector3Value Position { get; internal set; }
        public float Health { get; internal set; }
        public float WalkSpeed { get; internal set; }
        public ulong PlaceId { get; internal set; }
        public int DataModelChildren { get; internal set; }
    }

    /// <summary>Carries a failed read out of the walk; the probes turn it into a ReadResult.</summary>
    internal sealed class RobloxProbeFailure : Exception {
        public ReadStatus Status { get; private set; }
        public string ReadSource { get; private set; }
        public RobloxProbeFailure(ReadStatus status, string detail, string source) : base(detail) {
            Status = status;
            ReadSource = source;
        }
    }

    /// <summary>
    /// Bounded reads shared by both probes. Arrays are capped in length and strings in bytes, and
    /// every read goes through the reader, so a wrong profile ends in a failure, never a long walk.
    /// </summary>
    internal sealed class RobloxMemoryWalk {
        internal const int MaximumJobs = 256, MaximumChildren = 1024, MaximumName = 256;
        private readonly IMemoryReader reader;
        private readonly RobloxMemoryProfile profile;
        private readonly string source;
        public string[] JobNames { get; private set; }
        public ulong DataModel { get; private set; }
        public ulong PlaceId { get; private set; }

        public RobloxMemoryWalk(IMemoryReader reader, RobloxMemoryProfile profile, string source) {
            this.reader = reader;
            this.profile = profile;
            this.source = source;
        }

        private static T Check<T>(ReadResult<T> result) {
            if (!result.IsAvailable) throw new RobloxProbeFailure(result.Status, result.Detail, result.Source);
            return result.Value;
        }
        public ulong Pointer(ulong address) { return Check(reader.ReadPointer64(address)); }
        public float Float(ulong address) { return Check(reader.ReadFloat32(address)); }
        public ulong UInt64(ulong address) { return BitConverter.ToUInt64(Check(reader.Read(address, 8)), 0); }
        /// <summary>Like Pointer, but a null pointer is a valid answer and returns 0.</summary>
        public ulong OptionalPointer(ulong address) {
            ulong value = UInt64(address);
            if (value > 0x7FFFFFFFFFFFFFFF) {
                throw new RobloxProbeFailure(ReadStatus.InvalidAddress, "Pointer is outside the user address range.", source);
            }
            return value;
        }

        /// <summary>
        /// Reads a 64-bit MSVC std::string: 16 bytes of inline text or a pointer, then the size at
        /// 16 and the capacity at 24. Capacity below 16 means the text is inline.
        /// </summary>
        public string String(ulong address) {
            byte[] header = Check(reader.Read(address, 32));
            ulong size = BitConverter.ToUInt64(header, 16);
            ulong capacity = BitConverter.ToUInt64(header, 24);
            if (size > MaximumName || size > capacity) {
                throw new RobloxProbeFailure(ReadStatus.InvalidData, "String length is outside the profile bounds.", source);
            }
            if (size == 0) return "";
            byte[] text = capacity < 16 ? header : Check(reader.Read(Pointer(address), (int)size));
            // Invalid UTF-8 throws and ends as InvalidData.
            return new UTF8Encoding(false, true).GetString(text, 0, (int)size);
        }

        /// <summary>Reads a begin/end pointer pair and returns the pointer opening each entry.</summary>
        public ulong[] Entries(ulong beginAddress, ulong endAddress, int stride, int maximum) {
            ulong begin = UInt64(beginAddress), end = UInt64(endAddress);
            if (begin == 0 && end == 0) return new ulong[0];
            if (begin == 0 || end < begin || (end - begin) % (ulong)stride != 0 || (end - begin) / (ulong)stride > (ulong)maximum) {
                throw new RobloxProbeFailure(ReadStatus.InvalidData, "Array bounds are invalid or exceed " + maximum + " entries.", source);
            }
            int count = (int)((end - begin) / (ulong)stride);
            var entries = new ulong[count];
            if (count == 0) return entries;
            // One read copies the whole array; it is at most 1024 * 256 bytes.
            byte[] raw = Check(reader.Read(begin, count * stride));
            for (int i = 0; i < count; i++) {
                entries[i] = BitConverter.ToUInt64(raw, i * stride);
                if (entries[i] == 0 || entries[i] > 0x7FFFFFFFFFFFFFFF) {
                    throw new RobloxProbeFailure(ReadStatus.InvalidAddress, "Array entry is null or outside the user address range.", source);
                }
            }
            return entries;
        }

        public string Name(ulong instance) { return String(Pointer(instance + (ulong)profile.InstanceName)); }

        public ulong[] Children(ulong instance) {
            ulong list = OptionalPointer(instance + (ulong)profile.InstanceChildren);
            return list == 0 ? new ulong[0] : Entries(list, list + 8, profile.ChildEntrySize, MaximumChildren);
        }

        /// <summary>Returns the first child with this exact name, or 0.</summary>
        public ulong Child(ulong[] children, string name) {
            foreach (ulong child in children) {
                if (Name(child) == name) return child;
            }
            return 0;
        }

        /// <summary>
        /// Lists the jobs and finds the data model job. PlaceId stays 0 when the job or its data
        /// model is absent, or no place is loaded yet.
        /// </summary>
        public void ReadScheduler(ulong moduleBase) {
            profile.Validate();
            // The scheduler pointer lies within ImageSize of the base, so this keeps it below 2^63.
            if (moduleBase == 0 || moduleBase > 0x7FFFFFFFFFFFFFFF - (ulong)profile.ImageSize) {
                throw new RobloxProbeFailure(ReadStatus.InvalidAddress, "Module base is outside the supported range.", source);
            }
            ulong scheduler = Pointer(moduleBase + (ulong)profile.SchedulerPointer);
            ulong[] jobs = Entries(scheduler + (ulong)profile.SchedulerJobsBegin, scheduler + (ulong)profile.SchedulerJobsEnd, profile.JobEntrySize, MaximumJobs);
            JobNames = new string[jobs.Length];
            for (int i = 0; i < jobs.Length; i++) {
                JobNames[i] = String(jobs[i] + (ulong)profile.JobName);
                // Several jobs may carry the name, e.g. one per data model; the first whose data
                // model has a place wins.
                if (PlaceId == 0 && JobNames[i] == profile.DataModelJobName) {
                    ulong model = OptionalPointer(jobs[i] + (ulong)profile.JobDataModel);
                    if (model != 0) {
                        DataModel = model;
                        PlaceId = UInt64(model + (ulong)profile.DataModelPlaceId);
                    }
                }
            }
        }
    }

    public static class RobloxSchedulerProbe {
        private const string Source = "Roblox.SchedulerProbe";
        public static ReadResult<RobloxSchedulerObservation> Inspect(IMemoryReader reader, ulong moduleBase, RobloxMemoryProfile profile) {
            if (reader == null) throw new ArgumentNullException("reader");
            if (profile == null) throw new ArgumentNullException("profile");
            try {
                var walk = new RobloxMemoryWalk(reader, profile, Source);
                walk.ReadScheduler(moduleBase);
                return ReadResult<RobloxSchedulerObservation>.Ok(new RobloxSchedulerObservation {
                    JobCount = walk.JobNames.Length,
                    JobNames = walk.JobNames,
                    State = walk.PlaceId != 0 ? "InGameDataModel" : "WaitingForInGameDataModel"
                }, Source);
            } catch (RobloxProbeFailure failure) {
                return ReadResult<RobloxSchedulerObservation>.Fail(failure.Status, failure.Message, failure.ReadSource);
            } catch (Exception ex) {
                // Profile validation and text decoding errors end here.
                return ReadResult<RobloxSchedulerObservation>.Fail(ReadStatus.InvalidData, ex.Message, Source);
            }
        }
    }

    /// <summary>Reads the local player only: data model, Players, LocalPlayer and its character.</summary>
    public static class RobloxPlayerProbe {
        private const string Source = "Roblox.PlayerProbe";
        public static ReadResult<RobloxPlayerObservation> Inspect(IMemoryReader reader, ulong moduleBase, RobloxMemoryProfile profile, ulong? expectedPlaceId) {
            if (reader == null) throw new ArgumentNullException("reader");
            if (profile == null) throw new ArgumentNullException("profile");
            try {
                var walk = new RobloxMemoryWalk(reader, profile, Source);
                walk.ReadScheduler(moduleBase);
                if (walk.PlaceId == 0) {
                    return ReadResult<RobloxPlayerObservation>.Fail(ReadStatus.Unavailable, "The in-game data model is not loaded yet.", Source);
                }
                // A different place means the log evidence and the memory describe different
                // sessions, so nothing read from this data model is trusted.
                if (expectedPlaceId.HasValue && expectedPlaceId.Value != walk.PlaceId) {
                    return ReadResult<RobloxPlayerObservation>.Fail(ReadStatus.InvalidData,
                        "Data model place " + walk.PlaceId + " does not match the joined place " + expectedPlaceId.Value + ".", Source);
                }
                ulong[] services = walk.Children(walk.DataModel);
                ulong players = walk.Child(services, "Players");
                if (players == 0) {
                    return ReadResult<RobloxPlayerObservation>.Fail(ReadStatus.InvalidData, "The data model has no Players service.", Source);
                }
                ulong player = walk.OptionalPointer(players + (ulong)profile.PlayersLocalPlayer);
                if (player == 0) {
                    return ReadResult<RobloxPlayerObservation>.Fail(ReadStatus.Unavailable, "No local player is assigned yet.", Source);
                }
                string name = walk.Name(player);
                long userId = unchecked((long)walk.UInt64(player + (ulong)profile.PlayerUserId));
                if (name.Length == 0 || userId < 1) {
                    return ReadResult<RobloxPlayerObservation>.Fail(ReadStatus.InvalidData, "The local player's name or user id is invalid.", Source);
                }
                // The character is absent between death and respawn, and its parts appear one by
                // one while it spawns; both are reported as waiting.
                ulong character = walk.OptionalPointer(player + (ulong)profile.PlayerCharacter);
                if (character == 0) {
                    return ReadResult<RobloxPlayerObservation>.Fail(ReadStatus.WaitingForCharacter, "The local player has no character.", Source);
                }
                ulong[] parts = walk.Children(character);
                ulong humanoid = walk.Child(parts, "Humanoid");
                ulong root = walk.Child(parts, "HumanoidRootPart");
                if (humanoid == 0 || root == 0) {
                    return ReadResult<RobloxPlayerObservation>.Fail(ReadStatus.WaitingForCharacter, "The character has no Humanoid or HumanoidRootPart yet.", Source);
                }
                float health = walk.Float(humanoid + (ulong)profile.HumanoidHealth);
                float walkSpeed = walk.Float(humanoid + (ulong)profile.HumanoidWalkSpeed);
                if (health < 0 || walkSpeed < 0) {
                    return ReadResult<RobloxPlayerObservation>.Fail(ReadStatus.InvalidData, "Health or walk speed is negative.", Source);
                }
                ulong position = walk.Pointer(root + (ulong)profile.PartPrimitive) + (ulong)profile.PrimitivePosition;
                return ReadResult<RobloxPlayerObservation>.Ok(new RobloxPlayerObservation {
                    Name = name,
                    UserId = userId,
                    Position = new Vector3Value(walk.Float(position), walk.Float(position + 4), walk.Float(position + 8)),
                    Health = health,
                    WalkSpeed = walkSpeed,
                    PlaceId = walk.PlaceId,
                    DataModelChildren = services.Length
                }, Source);
            } catch (RobloxProbeFailure failure) {
                return ReadResult<RobloxPlayerObservation>.Fail(failure.Status, failure.Message, failure.ReadSource);
            } catch (Exception ex) {
                return ReadResult<RobloxPlayerObservation>.Fail(ReadStatus.InvalidData, ex.Message, Source);
            }
        }
    }
}
