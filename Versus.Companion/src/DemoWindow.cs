using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Versus.Runtime;

namespace Versus.Companion
{
    /// <summary>
    /// The lab's test target. It owns an unmanaged buffer laid out by the versus.demo.v1 schema and
    /// rewrites the whole block under a seqlock, holding SyncRoot, whenever a value changes. The
    /// heartbeat advances on a pool-thread timer under the same lock. Readers share SyncRoot through
    /// OwnedBufferReader.
    /// </summary>
    internal sealed class DemoWindow : UiWindow
    {
        public readonly object SyncRoot = new object();
        public readonly MemorySchema Schema;
        public readonly Guid Session = Guid.NewGuid();
        public readonly int Pid;
        public readonly UiInput NameInput = new UiInput(new TextBox { Text = "Player", AccessibleName = "Demo name" });
        public readonly UiSlider SpeedSlider = new UiSlider { Value = 16, AccessibleName = "Demo speed" };
        public readonly UiInput PositionX = new UiInput(new TextBox { Text = "0", AccessibleName = "Position X" });
        public readonly UiInput PositionY = new UiInput(new TextBox { Text = "0", AccessibleName = "Position Y" });
        public readonly UiInput PositionZ = new UiInput(new TextBox { Text = "0", AccessibleName = "Position Z" });
        private readonly Label status = new Label { AutoSize = false, Height = Ui.S(48), Font = Ui.Small, ForeColor = Ui.Muted, BackColor = Ui.Surface };
        private readonly System.Threading.Timer heartbeatTimer;
        private IntPtr buffer;
        private long heartbeat;
        private int sequence;
        private float x, y, z;

        public DemoWindow(MemorySchema schema)
        {
            Schema = schema;
            using (Process self = Process.GetCurrentProcess())
                Pid = self.Id;
            buffer = Marshal.AllocHGlobal(schema.Size);
            Marshal.Copy(new byte[schema.Size], 0, buffer, schema.Size);
            Text = "Versus demo target";
            StartPosition = FormStartPosition.Manual;
            ClientSize = new System.Drawing.Size(Ui.S(460), Ui.S(500));
            // The target opens at the screen's right edge, beside the lab page rather than over it.
            var screen = Screen.PrimaryScreen.WorkingArea;
            Location = new System.Drawing.Point(screen.Right - Width - Ui.S(24), screen.Top + Ui.S(24));

            var card = new UiCard("Demo player");
            MainForm.Field(card, "Name", NameInput);
            MainForm.Field(card, "Speed (0–100)", SpeedSlider);
            MainForm.Field(card, "Position (x, y, z)", new UiColumns(90, PositionX, PositionY, PositionZ));
            card.Controls.Add(status);
            var page = new UiPage();
            page.Content.Controls.Add(card);
            Controls.Add(page);

            NameInput.Editor.TextChanged += delegate { Write(); };
            SpeedSlider.ValueChanged += delegate { Write(); };
            PositionX.Editor.TextChanged += delegate { Write(); };
            PositionY.Editor.TextChanged += delegate { Write(); };
            PositionZ.Editor.TextChanged += delegate { Write(); };
            Write();
            heartbeatTimer = new System.Threading.Timer(delegate { Beat(); }, null, 250, 250);
        }

        /// <summary>Start of the owned block, the root address DemoAdapter reads from.</summary>
        public IntPtr Buffer { get { return buffer; } }

        public static MemorySchema LoadSchema()
        {
            return MemorySchema.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schemas", "versus.demo.v1.json"));
        }

        /// <summary>A copy of the whole block, taken while no write is in progress.</summary>
        public byte[] Snapshot()
        {
            byte[] bytes = new byte[Schema.Size];
            lock (SyncRoot)
                Marshal.Copy(buffer, bytes, 0, bytes.Length);
            return bytes;
        }

        private void Write()
        {
            // A position that does not parse keeps its last value until the text is a number again.
            x = Parse(PositionX, x);
            y = Parse(PositionY, y);
            z = Parse(PositionZ, z);
            MemoryField nameField = Schema.Field("name", "utf8");
            byte[] name = new byte[nameField.Length];
            byte[] encoded = Encoding.UTF8.GetBytes(NameInput.Editor.Text);
            int nameLength = Math.Min(encoded.Length, name.Length);
            // A name longer than the field is cut at a character boundary so it stays valid UTF-8.
            if (nameLength < encoded.Length)
                while (nameLength > 0 && (encoded[nameLength] & 0xC0) == 0x80)
                    nameLength--;
            Array.Copy(encoded, name, nameLength);
            lock (SyncRoot)
            {
                if (buffer == IntPtr.Zero)
                    return;
                // An odd sequence marks the block as mid-update; it is even again once every field
                // is written.
                sequence++;
                Put("sequence", "int32", BitConverter.GetBytes(sequence));
                Put("magic", "bytes", Encoding.ASCII.GetBytes("VSRSLAB1"));
                Put("schemaVersion", "uint32", BitConverter.GetBytes(1u));
                Put("size", "int32", BitConverter.GetBytes(Schema.Size));
                Put("pid", "int32", BitConverter.GetBytes(Pid));
                Put("session", "bytes", Session.ToByteArray());
                Put("heartbeat", "int64", BitConverter.GetBytes(heartbeat));
                Put("nameLength", "int32", BitConverter.GetBytes(nameLength));
                Put("name", "utf8", name);
                Put("speed", "float32", BitConverter.GetBytes((float)SpeedSlider.Value));
                Put("position.x", "float32", BitConverter.GetBytes(x));
                Put("position.y", "float32", BitConverter.GetBytes(y));
                Put("position.z", "float32", BitConverter.GetBytes(z));
                sequence++;
                Put("sequence", "int32", BitConverter.GetBytes(sequence));
            }
            status.Text = string.Format(CultureInfo.InvariantCulture,
                "Speed {0}  ·  heartbeat every 250 ms\nPID {1}  ·  session {2}", SpeedSlider.Value, Pid, Session);
        }

        private void Beat()
        {
            lock (SyncRoot)
            {
                if (buffer == IntPtr.Zero)
                    return;
                heartbeat++;
                sequence++;
                Put("sequence", "int32", BitConverter.GetBytes(sequence));
                Put("heartbeat", "int64", BitConverter.GetBytes(heartbeat));
                sequence++;
                Put("sequence", "int32", BitConverter.GetBytes(sequence));
            }
        }

        private static float Parse(UiInput input, float last)
        {
            float value;
            return float.TryParse(input.Editor.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) &&
                !float.IsNaN(value) && !float.IsInfinity(value) ? value : last;
        }

        private void Put(string id, string type, byte[] value)
        {
            Marshal.Copy(value, 0, IntPtr.Add(buffer, Schema.Field(id, type).Offset), value.Length);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                heartbeatTimer.Dispose();
            lock (SyncRoot)
            {
                if (buffer != IntPtr.Zero)
                    Marshal.FreeHGlobal(buffer);
                buffer = IntPtr.Zero;
            }
            base.Dispose(disposing);
        }
    }
}
