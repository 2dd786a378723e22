/*
 * Runs the Lab page's three checks against the runtime service and a demo target. One asks the
 * service for its API and schema list, another opens an in-process demo window and reads its
 * buffer through a DemoAdapter, and a third sends a snapshot of that buffer to the service for
 * decoding. OpenDemoWindow sets labDemo and labAdapter together, and the window's close handler
 * clears them together. ReadDemo and DecodeDemoRemote refuse to run while they are null. Results
 * go to labOutput and the three metrics. The adapters box lists capabilities of the attached demo
 * adapter and of a freshly made RobloxAdapter.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Versus.Runtime;

namespace Versus.Companion
{
    internal sealed partial class MainForm : UiWindow
    {
        /// <summary>
        /// Non-null only while the demo window is open; OpenDemoWindow keeps at most one open.
        /// </summary>
        private DemoWindow labDemo;
        private DemoAdapter labAdapter;
        private readonly RichTextBox labOutput = new RichTextBox { ReadOnly = true, WordWrap = false, DetectUrls = false };
        private readonly RichTextBox labAdapters = new RichTextBox { ReadOnly = true, WordWrap = false, DetectUrls = false };
        private readonly UiMetric labServiceMetric = new UiMetric("Runtime service", UiIcon.Link);
        private readonly UiMetric labPlayerMetric = new UiMetric("Demo player", UiIcon.Lab);
        private readonly UiMetric labHeartbeatMetric = new UiMetric("Heartbeat", UiIcon.Timeline);

        private void BuildLabPage(UiStack page)
        {
            // The service calls are action buttons so they receive a token, while the local window
            // actions are plain buttons.
            page.Controls.Add(new UiHero(
                Decorate(this.ActionButton("Check service", delegate (CancellationToken token) { return CheckRuntimeService(token); }, 170), UiIcon.Refresh, true),
                Decorate(this.SimpleButton("Open demo window", delegate { OpenDemoWindow(); }, 214), UiIcon.Lab),
                Decorate(this.SimpleButton("Read demo", delegate { ReadDemo(); }, 140), UiIcon.Play),
                Decorate(this.ActionButton("Decode on service", delegate (CancellationToken token) { return DecodeDemoRemote(token); }, 196), UiIcon.Check))
            {
                Kicker = "LAB",
                Heading = "Runtime service and demo target",
                Detail = "Read-only checks against a target this companion owns."
            });
            page.Controls.Add(new UiColumns(172, labServiceMetric, labPlayerMetric, labHeartbeatMetric));
            var results = new UiCard("Results");
            results.Controls.Add(new UiOutput(labOutput, "Check the service or open the demo window.", 240));
            page.Controls.Add(results);
            var adapters = new UiCard("Adapters");
            adapters.Controls.Add(new UiOutput(labAdapters, "", 250));
            adapters.Controls.Add(this.FieldLabel("The demo adapter reads only the buffer of the demo window. The game adapter has no verified player layout, so its player read answers Unsupported."));
            page.Controls.Add(adapters);
            // Closing the main form also closes the demo window, which runs its own cleanup
            // handler.
            FormClosed += delegate { if (labDemo != null) labDemo.Close(); };
            labServiceMetric.SetValue("Not checked", settings.RuntimeServerUrl, Ui.Muted);
            labPlayerMetric.SetValue("Closed", "Open the demo window", Ui.Muted);
            labHeartbeatMetric.SetValue("—", "No read yet", Ui.Muted);
            // No adapter is attached at build time, so this shows the not-attached line for the
            // demo.
            labAdapters.Text = DescribeAdapters(labAdapter);
        }

        private async Task CheckRuntimeService(CancellationToken token)
        {
            RuntimeServerCheck check;
            try
            {
                // Cancellation escapes the filter untouched. Any other failure marks the metric
                // and output and is then rethrown with its stack intact.
                check = await RuntimeServerClient.CheckAsync(settings.RuntimeServerUrl, token);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                labServiceMetric.SetValue("Unavailable", ex.Message, Ui.Danger);
                labOutput.Text = "RUNTIME SERVICE  " + settings.RuntimeServerUrl + "\nCheck failed: " + ex.Message;
                throw;
            }
            // Null Schemas counts as none, which reports 0 schemas and the demo schema as missing.
            var schemas = check.Schemas ?? new RuntimeSchemaInfo[0];
            // An exact, case-sensitive id match.
            bool demo = schemas.Any(delegate (RuntimeSchemaInfo schema) { return schema.Id == "versus.demo.v1"; });
            var report = new StringBuilder();
            report.AppendLine("RUNTIME SERVICE  " + settings.RuntimeServerUrl);
            report.AppendLine("Service          " + check.Service);
            report.AppendLine("API version      " + check.ApiVersion);
            report.AppendLine("Authentication   " + (check.AuthenticationRequired ? "required" : "not required"));
            report.AppendLine("Schemas          " + schemas.Length);
            foreach (var schema in schemas)
                report.AppendLine("  " + schema.Id + "  ·  game " + schema.GameId + "  ·  v" + schema.Version + "  ·  " +
                    schema.Size + " bytes  ·  " + schema.FieldCount + " fields  ·  " + schema.ByteOrder + "-endian");
            report.Append("Demo schema      " + (demo ? "versus.demo.v1 listed" : "versus.demo.v1 missing"));
            labOutput.Text = report.ToString();
            // The metric turns Accent when the demo schema is listed and Amber when the service
            // answered without it.
            labServiceMetric.SetValue("API " + check.ApiVersion, check.Service + (demo ? "  ·  demo schema" : "  ·  no demo schema"), demo ? Ui.Accent : Ui.Amber);
            SetOperation("Runtime service answered: " + check.Service + ", API " + check.ApiVersion + ".");
        }

        private void OpenDemoWindow()
        {
            // A second open request brings the existing window forward instead of creating
            // another.
            if (labDemo != null)
            {
                labDemo.Activate();
                return;
            }
            MemorySchema schema;
            try
            {
                // If the schema cannot load, nothing opens and labDemo stays null.
                schema = DemoWindow.LoadSchema();
            }
            catch (Exception ex)
            {
                SetOperation("Demo schema unavailable: " + ex.Message);
                return;
            }
            // The adapter is attached before the window is shown and reads the window's own
            // buffer.
            labDemo = new DemoWindow(schema);
            labAdapter = AttachDemo(labDemo);
            labDemo.FormClosed += delegate
            {
                // The reader is closed before the window frees its buffer.
                labAdapter.Dispose();
                labAdapter = null;
                labDemo = null;
                labPlayerMetric.SetValue("Closed", "Open the demo window", Ui.Muted);
                labAdapters.Text = DescribeAdapters(null);
            };
            labDemo.Show();
            labPlayerMetric.SetValue("Open", "PID " + labDemo.Pid + "  ·  not read yet", Ui.Text);
            labAdapters.Text = DescribeAdapters(labAdapter);
            AddEvent("Demo target opened (session " + labDemo.Session + ").");
        }

        private void ReadDemo()
        {
            if (labAdapter == null)
            {
                SetOperation("Open the demo window before reading it.");
                return;
            }
            // Reads synchronously on the UI thread.
            var result = labAdapter.ReadPlayer();
            // An unavailable read reports Status and Detail and leaves the heartbeat metric at its
            // last value.
            if (!result.IsAvailable)
            {
                labPlayerMetric.SetValue(result.Status.ToString(), result.Detail, Ui.Danger);
                labOutput.Text = "DEMO PLAYER  " + result.Source + "\n" + result.Status + ": " + result.Detail;
                return;
            }
            var player = result.Value;
            // The metric rounds speed to one decimal and the output to two. A speed of 3.456 shows
            // "3.5" in the metric and "3.46" in the output.
            labPlayerMetric.SetValue(player.Name.Length == 0 ? "(empty name)" : player.Name,
                "Speed " + player.Speed.ToString("0.#", CultureInfo.InvariantCulture) + "  ·  " + player.Position, Ui.Accent);
            labHeartbeatMetric.SetValue(player.Heartbeat.ToString(CultureInfo.InvariantCulture), "Sequence " + player.Sequence, Ui.Text);
            labOutput.Text =
                "DEMO PLAYER  read-only through " + labAdapter.Id + "\n" +
                "Source      " + result.Source + "\n" +
                "Observed    " + result.ObservedUtc.ToLocalTime().ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + "\n" +
                "Name        " + player.Name + "\n" +
                "Speed       " + player.Speed.ToString("0.##", CultureInfo.InvariantCulture) + "\n" +
                "Position    " + player.Position + "\n" +
                "Heartbeat   " + player.Heartbeat + "\n" +
                "Sequence    " + player.Sequence;
            SetOperation("Demo player read.");
        }

        private async Task DecodeDemoRemote(CancellationToken token)
        {
            // Unlike ReadDemo, this throws instead of writing a status line.
            if (labDemo == null)
                throw new InvalidOperationException("Open the demo window before decoding it on the service.");
            // The snapshot is taken before the await, so the service decodes the buffer as it was
            // at the click.
            byte[] bytes = labDemo.Snapshot();
            var request = DemoDecodeRequest(bytes);
            var remote = await RuntimeServerClient.DecodeAsync(settings.RuntimeServerUrl, request, token);
            // The window may close during the await; in that case the answer is dropped.
            if (closing)
                return;
            var report = new StringBuilder();
            report.AppendLine("REMOTE DECODE  " + settings.RuntimeServerUrl + "  ·  " + bytes.Length + " bytes");
            report.AppendLine("Source      mode " + request.Source.Mode + "  ·  game " + request.Source.GameId + "  ·  build " +
                request.Source.BuildId + "  ·  adapter " + request.Source.AdapterId);
            report.AppendLine("Schema      " + remote.SchemaId + "  ·  observed " + remote.ObservedUtc);
            report.AppendLine("Process     PID " + remote.Pid + "  ·  session " + remote.Session);
            report.AppendLine("Name        " + remote.Name);
            report.AppendLine("Speed       " + remote.Speed.ToString("0.##", CultureInfo.InvariantCulture));
            report.AppendLine("Position    " + new Vector3Value(remote.X, remote.Y, remote.Z));
            report.AppendLine("Heartbeat   " + remote.Heartbeat);
            report.Append("Sequence    " + remote.Sequence);
            labOutput.Text = report.ToString();
            SetOperation("Service decode shown.");
        }

        internal static DemoAdapter AttachDemo(DemoWindow demo)
        {
            // The reader is bound to the window's buffer, the schema's size and the window's
            // SyncRoot. The unchecked cast keeps the bit pattern of the buffer address when it
            // becomes a ulong.
            return new DemoAdapter(new OwnedBufferReader(demo.Buffer, demo.Schema.Size, demo.SyncRoot), demo.Schema,
                unchecked((ulong)demo.Buffer.ToInt64()), demo.Pid, demo.Session);
        }

        internal static RuntimeDecodeRequest DemoDecodeRequest(byte[] bytes)
        {
            // The schema id matches the one CheckRuntimeService looks for in the service's list.
            return new RuntimeDecodeRequest
            {
                SchemaId = "versus.demo.v1",
                Encoding = "base64",
                Bytes = Convert.ToBase64String(bytes),
                Source = new RuntimeSourceRequest { Mode = "demo", GameId = "versus.demo", BuildId = "v1", AdapterId = "versus.demo.v1" }
            };
        }

        internal static string DescribeAdapters(DemoAdapter demo)
        {
            var report = new StringBuilder();
            if (demo == null)
                report.AppendLine("versus.demo.v1  (demo)  ·  not attached: open the demo window");
            else
                Describe(report, demo, "demo");
            report.AppendLine();
            // A RobloxAdapter is created and disposed on each call, just to list its capabilities
            // and the result of one player read.
            using (var game = new RobloxAdapter())
            {
                Describe(report, game, "game");
                var read = game.ReadPlayer();
                report.Append("  " + "ReadPlayer()".PadRight(26) + read.Status + "  ·  " + read.Detail);
            }
            return report.ToString();
        }

        private static void Describe(StringBuilder report, IGameAdapter adapter, string kind)
        {
            report.AppendLine(adapter.Id + "  (" + kind + ")");
            foreach (var capability in adapter.Capabilities)
                report.AppendLine("  " + (capability.Supported ? "can     " : "cannot  ") + capability.Id.PadRight(18) + capability.Reason);
        }
    }
}
