using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Versus.Runtime;

namespace Versus.Examples {
    /// <summary>
    /// Lays one demo snapshot into an owned unmanaged buffer, reads it back through DemoAdapter
    /// and saves and loads a DemoDescriptor for it.
    /// </summary>
    internal static class Program {
        private static int Main() {
            string schemaPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schemas", "versus.demo.v1.json");
            MemorySchema schema = MemorySchema.Load(schemaPath);
            int pid = Process.GetCurrentProcess().Id;
            Guid session = Guid.NewGuid();
            object syncRoot = new object();
            IntPtr buffer = Marshal.AllocHGlobal(schema.Size);
            try {
                Marshal.Copy(new byte[schema.Size], 0, buffer, schema.Size);
                // The writer holds syncRoot and keeps the sequence odd while the other fields
                // change, so a reader never accepts half of an update.
                lock (syncRoot) {
                    Put(buffer, schema.Field("sequence", "int32"), BitConverter.GetBytes(1));
                    Put(buffer, schema.Field("magic", "bytes"), Encoding.ASCII.GetBytes("VSRSLAB1"));
                    Put(buffer, schema.Field("schemaVersion", "uint32"), BitConverter.GetBytes(1u));
                    Put(buffer, schema.Field("size", "int32"), BitConverter.GetBytes(schema.Size));
                    Put(buffer, schema.Field("pid", "int32"), BitConverter.GetBytes(pid));
                    Put(buffer, schema.Field("session", "bytes"), session.ToByteArray());
                    Put(buffer, schema.Field("heartbeat", "int64"), BitConverter.GetBytes(DateTime.UtcNow.Ticks));
                    Put(buffer, schema.Field("speed", "float32"), BitConverter.GetBytes(16f));
                    Put(buffer, schema.Field("position.x", "float32"), BitConverter.GetBytes(1.5f));
                    Put(buffer, schema.Field("position.y", "float32"), BitConverter.GetBytes(3f));
                    Put(buffer, schema.Field("position.z", "float32"), BitConverter.GetBytes(-7.25f));
                    byte[] name = Encoding.UTF8.GetBytes("DemoPlayer");
                    Put(buffer, schema.Field("nameLength", "int32"), BitConverter.GetBytes(name.Length));
                    Put(buffer, schema.Field("name", "utf8"), name);
                    Put(buffer, schema.Field("sequence", "int32"), BitConverter.GetBytes(2));
                }

                ulong root = unchecked((ulong)buffer.ToInt64());
                using (var adapter = new DemoAdapter(new OwnedBufferReader(buffer, schema.Size, syncRoot), schema, root, pid, session)) {
                    ReadResult<PlayerSnapshot> player = adapter.ReadPlayer();
                    if (!player.IsAvailable) {
                        Console.WriteLine("Read failed: " + player.Status + ": " + player.Detail);
                        return 1;
                    }
                    PlayerSnapshot p = player.Value;
                    Console.WriteLine("Player " + p.Name + " speed " + p.Speed + " at " + p.Position
                        + " heartbeat " + p.Heartbeat + " sequence " + p.Sequence + " (" + player.Source + ")");
                }

                string descriptorPath = Path.Combine(Path.GetTempPath(), "versus-demo-" + session.ToString("N") + ".json");
                new DemoDescriptor {
                    Pid = pid,
                    StartedUtcTicks = Process.GetCurrentProcess().StartTime.ToUniversalTime().Ticks,
                    AddressHex = "0x" + root.ToString("X"),
                    SessionId = session.ToString(),
                    ImageSha256 = WindowsMemoryReader.Sha256(typeof(Program).Assembly.Location),
                    SchemaSha256 = WindowsMemoryReader.Sha256(schemaPath)
                }.Save(descriptorPath);
                try {
                    DemoDescriptor loaded = DemoDescriptor.Load(descriptorPath);
                    Console.WriteLine("Descriptor " + descriptorPath + ": pid " + loaded.Pid + ", address " + loaded.AddressHex
                        + ", session " + loaded.SessionId + ", schema SHA-256 " + loaded.SchemaSha256);
                } finally {
                    File.Delete(descriptorPath);
                }
                return 0;
            } finally {
                Marshal.FreeHGlobal(buffer);
            }
        }

        private static void Put(IntPtr buffer, MemoryField field, byte[] value) {
            Marshal.Copy(value, 0, buffer + field.Offset, Math.Min(value.Length, field.Length));
        }
    }
}
