using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Versus.Companion;
using Versus.Runtime;
using Xunit;

namespace Versus.Tests
{
    /// <summary>
    /// The backend stand-in on a free port; its data: the demo schema, releases 1.0.0, 5.0.0 (good
    /// package) and 5.0.1 (no VersusCompanion.exe inside).
    /// </summary>
    public sealed class BackendStandIn : IDisposable
    {
        public readonly string Url, Data;
        public readonly MemorySchema Demo;
        private readonly Process process;

        public BackendStandIn()
        {
            // Walks up from the output folder until it finds the folder holding Versus.sln.
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "Versus.sln"))) root = Path.GetDirectoryName(root);
            // The stand-in is built in the same configuration as this assembly: bin/<configuration>/net48.
            string output = AppDomain.CurrentDomain.BaseDirectory.Substring(Path.Combine(root, "tests", "Versus.Tests").Length).Trim(Path.DirectorySeparatorChar);
            // For example, with an output of bin/Debug/net48 this is
            // stubs/BackendStandIn/bin/Debug/net48/BackendStandIn.exe.
            string exe = Path.Combine(root, "stubs", "BackendStandIn", output, "BackendStandIn.exe");
            // A fresh folder per fixture keeps concurrent runs from sharing data; Dispose deletes
            // it with everything in it.
            Data = Path.Combine(Path.GetTempPath(), "versus-backend-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Data, "releases", "files"));
            Directory.CreateDirectory(Path.Combine(Data, "schemas"));
            string schema = Path.Combine("schemas", "versus.demo.v1.json");
            File.Copy(Path.Combine(Path.GetDirectoryName(exe), "data", schema), Path.Combine(Data, schema));
            Demo = MemorySchema.Load(Path.Combine(Data, schema));
            // Only good.zip holds VersusCompanion.exe, so the 5.0.1 download fails the check for
            // it.
            Package("good.zip", "VersusCompanion.exe");
            Package("empty.zip", "readme.txt");
            File.WriteAllText(Path.Combine(Data, "releases.json"), "{\"releases\":[" + Release("1.0.0", null) + "," + Release("5.0.0", "good.zip") + "," + Release("5.0.1", "empty.zip") + "],\"roadmap\":[]}");

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // Under Mono the .exe is started through the mono launcher, with the exe path as its
            // first argument.
            bool mono = Type.GetType("Mono.Runtime") != null;
            // The data path is quoted because the temp folder may contain spaces.
            string arguments = "--port " + port + " --data \"" + Data + "\"";
            process = Process.Start(new ProcessStartInfo(mono ? "mono" : exe, mono ? "\"" + exe + "\" " + arguments : arguments)
            { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true });
            // Its first line says it listens; later lines (one per request) are read and dropped.
            var ready = new ManualResetEventSlim();
            process.OutputDataReceived += delegate { ready.Set(); };
            process.BeginOutputReadLine();
            Assert.True(ready.Wait(TimeSpan.FromSeconds(30)) && !process.HasExited, "The backend stand-in did not start.");
            Url = "http://127.0.0.1:" + port + "/";
        }

        private void Package(string name, string entry)
        {
            using (ZipArchive zip = ZipFile.Open(Path.Combine(Data, "releases", "files", name), ZipArchiveMode.Create))
            using (Stream stream = zip.CreateEntry(entry).Open())
            {
                // Random bytes do not compress, so the package stays above the feed's 1024-byte floor.
                var content = new byte[4096];
                new Random().NextBytes(content);
                stream.Write(content, 0, content.Length);
            }
        }

        private static string Release(string version, string package)
        {
            return "{\"version\":\"" + version + "\",\"title\":\"Versus " + version + "\",\"summary\":\"Test release.\",\"releasedUtc\":\"2026-12-01T00:00:00Z\",\"changes\":[\"A change.\"]"
                + (package == null ? "" : ",\"package\":{\"path\":\"releases/files/" + package + "\"}") + "}";
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit(5000);
            process.Dispose();
            Directory.Delete(Data, true);
        }
    }

    public class BackendTests : IClassFixture<BackendStandIn>
    {
        private readonly BackendStandIn backend;

        public BackendTests(BackendStandIn backend) { this.backend = backend; }

        private static RuntimeDecodeRequest Demo(byte[] bytes)
        {
            return new RuntimeDecodeRequest { SchemaId = "versus.demo.v1", Encoding = "base64", Bytes = Convert.ToBase64String(bytes) };
        }

        [Fact]
        public async Task CheckGathersHealthAndSchemasFromTheBackend()
        {
            RuntimeServerCheck check = await RuntimeServerClient.CheckAsync(backend.Url, default);
            Assert.False(string.IsNullOrEmpty(check.Service));
            Assert.Equal(1, check.ApiVersion);
            RuntimeSchemaInfo demo = Assert.Single(check.Schemas);
            Assert.Equal("versus.demo.v1", demo.Id);
            // The 128 here is the same size the refused-request test expects in its message.
            Assert.Equal(128, demo.Size);
        }

        [Fact]
        public async Task DecodeFlattensTheBackendsReadingOfDemoBytes()
        {
            var bytes = new byte[backend.Demo.Size];
            // Writes value at the schema offset of field id. Single throws if the schema lacks the
            // id or has it twice.
            Action<string, byte[]> put = (id, value) => Buffer.BlockCopy(value, 0, bytes, backend.Demo.Fields.Single(f => f.Id == id).Offset, value.Length);
            Guid session = Guid.NewGuid();
            put("magic", Encoding.ASCII.GetBytes("VSRSLAB1"));
            put("schemaVersion", BitConverter.GetBytes(1u));
            put("size", BitConverter.GetBytes(128));
            put("pid", BitConverter.GetBytes(4242));
            put("sequence", BitConverter.GetBytes(6));
            put("session", session.ToByteArray());
            put("heartbeat", BitConverter.GetBytes(987654321L));
            put("speed", BitConverter.GetBytes(16.5f));
            put("position.x", BitConverter.GetBytes(1.5f));
            put("position.y", BitConverter.GetBytes(-2f));
            put("position.z", BitConverter.GetBytes(30.25f));
            // 6 is the UTF-8 byte count of "Tester".
            put("nameLength", BitConverter.GetBytes(6));
            put("name", Encoding.UTF8.GetBytes("Tester"));

            RuntimeRemoteSnapshot snapshot = await RuntimeServerClient.DecodeAsync(backend.Url,
                Demo(bytes), default);

            Assert.Equal("versus.demo.v1", snapshot.SchemaId);
            Assert.Equal(4242, snapshot.Pid);
            // The backend must read the 16 bytes in Guid.ToByteArray's layout for the text forms
            // to match.
            Assert.Equal(session.ToString(), snapshot.Session);
            Assert.Equal("Tester", snapshot.Name);
            Assert.Equal(16.5f, snapshot.Speed);
            Assert.Equal(new[] { 1.5f, -2f, 30.25f }, new[] { snapshot.X, snapshot.Y, snapshot.Z });
            // The 64-bit heartbeat comes back as decimal text, not as a number.
            Assert.Equal("987654321", snapshot.Heartbeat);
            Assert.Equal(6, snapshot.Sequence);
        }

        [Fact]
        public async Task ARefusedRequestThrowsWithTheBackendsMessage()
        {
            var error = await Assert.ThrowsAsync<HttpRequestException>(() => RuntimeServerClient.DecodeAsync(backend.Url,
                Demo(new byte[16]), default));
            // A 16-byte body against a 128-byte schema; the backend's message reaches the
            // exception word for word.
            Assert.Equal("Schema versus.demo.v1 takes 128 bytes, not 16.", error.Message);
        }

        [Theory]
        [InlineData("http://127.0.0.1:5080/", "http://127.0.0.1:5080")]
        [InlineData("https://localhost/backend/", "https://localhost/backend")]
        [InlineData("127.0.0.1:5080", null)]
        [InlineData("ftp://localhost/", null)]
        [InlineData("http://localhost/?channel=beta", null)]
        public void NormalizeBaseUrlKeepsOnlyAbsoluteHttpAddresses(string value, string expected)
        {
            if (expected != null)
                Assert.Equal(expected, RuntimeServerClient.NormalizeBaseUrl(value));
            else
                Assert.Contains("http://", Assert.Throws<ArgumentException>(() => RuntimeServerClient.NormalizeBaseUrl(value)).Message);
        }

        /// <summary>
        /// bytes 2048 clears the feed's 1024-byte floor; the 1000 case below falls under it.
        /// </summary>
        private const string Entry = "{\"version\":\"1.2.0\",\"title\":\"Versus 1.2.0\",\"summary\":\"Updates.\",\"releasedUtc\":\"2026-12-01T00:00:00Z\",\"changes\":[\"A change.\"],"
            + "\"package\":{\"path\":\"releases/files/app-1.2.0.zip\",\"sha256\":\"ab12000000000000000000000000000000000000000000000000000000000000\",\"bytes\":2048}}";
        private const string ValidFeed = "{\"ok\":true,\"apiVersion\":1,\"channel\":\"stable\",\"generatedUtc\":\"2026-12-13T10:00:00Z\",\"releases\":[" + Entry + "],"
            + "\"roadmap\":[{\"id\":\"overlay-themes\",\"title\":\"Themes\",\"status\":\"planned\",\"detail\":\"More colours.\"}]}";

        [Theory]
        [InlineData("\"ok\":true", "\"ok\":false")]
        [InlineData("\"apiVersion\":1", "\"apiVersion\":2")]
        [InlineData("\"stable\"", "\"beta\"")]
        [InlineData("2026-12-13T10:00:00Z", "yesterday")]
        [InlineData("\"1.2.0\"", "\"1.2\"")]
        [InlineData("\"title\":\"Versus 1.2.0\"", "\"title\":\" \"")]
        [InlineData("[\"A change.\"]", "[]")]
        [InlineData("releases/files/app-1.2.0.zip", "releases/files/../app.zip")]
        [InlineData("\"sha256\":\"ab12", "\"sha256\":\"zz12")]
        [InlineData("\"bytes\":2048", "\"bytes\":1000")]
        [InlineData("\"id\":\"overlay-themes\"", "\"id\":\"overlay themes\"")]
        [InlineData(",\"roadmap\":[{\"id\":\"overlay-themes\",\"title\":\"Themes\",\"status\":\"planned\",\"detail\":\"More colours.\"}]", "")]
        public void ParseJsonRefusesAFeedOutsideItsContract(string valid, string broken)
        {
            // The unbroken feed must parse and must contain the fragment. That way each case fails
            // only through its one change, never because Replace matched nothing.
            Assert.Equal("1.2.0", ReleaseFeedClient.ParseJson(ValidFeed).Releases[0].Version);
            Assert.Contains(valid, ValidFeed);
            Assert.Throws<InvalidDataException>(() => ReleaseFeedClient.ParseJson(ValidFeed.Replace(valid, broken)));
        }

        [Fact]
        public void ParseJsonRefusesTwoReleasesOfOneVersion()
        {
            // The same entry twice gives two releases with one version.
            Assert.Throws<InvalidDataException>(() => ReleaseFeedClient.ParseJson(ValidFeed.Replace(Entry, Entry + "," + Entry)));
        }

        [Theory]
        [InlineData("1.10.0", "1.9.0", 1)]
        [InlineData("1.0.0", "1.0.0", 0)]
        [InlineData("0.9.9", "1.0.0", -1)]
        public void VersionsCompareByNumber(string left, string right, int sign)
        {
            // Parts compare as numbers, so 1.10.0 is above 1.9.0 even though it sorts lower as
            // text.
            Assert.Equal(sign, Math.Sign(ReleaseFeedClient.CompareVersions(left, right)));
        }

        [Fact]
        public void LatestIsTheHighestVersionAndAnInvalidVersionThrows()
        {
            Func<string[], ReleaseFeed> feed = versions => new ReleaseFeed { Releases = versions.Select(v => new ReleaseEntry { Version = v }).ToArray() };
            Assert.Equal("1.10.0", ReleaseFeedClient.Latest(feed(new[] { "1.2.0", "1.10.0", "1.9.0" })).Version);
            // An empty list has no latest release.
            Assert.Null(ReleaseFeedClient.Latest(feed(new string[0])));
            // One unparsable version throws even when the others are valid.
            Assert.Throws<InvalidDataException>(() => ReleaseFeedClient.Latest(feed(new[] { "1.2.0", "v2" })));
        }

        [Fact]
        public async Task DownloadKeepsAVerifiedPackageUnderTheUpdatesFolder()
        {
            using (var client = new ReleaseFeedClient())
            {
                // 5.0.0 is the release whose package holds VersusCompanion.exe.
                ReleaseEntry release = (await client.GetAsync(backend.Url, default)).Releases.Single(r => r.Version == "5.0.0");
                DownloadedUpdate update = await client.DownloadAsync(backend.Url, release, null, default);
                try
                {
                    // The download's own folder under Updates is removed in finally, whatever the
                    // assertions find.
                    Assert.StartsWith(AppPaths.Updates, update.Path);
                    Assert.Equal(File.ReadAllBytes(Path.Combine(backend.Data, "releases", "files", "good.zip")), File.ReadAllBytes(update.Path));
                    Assert.Equal(release.Package.Sha256, update.Sha256);
                }
                finally { Directory.Delete(Path.GetDirectoryName(update.Path), true); }
            }
        }

        [Theory]
        [InlineData("5.0.0", "size")]
        [InlineData("5.0.0", "hash")]
        [InlineData("5.0.1", "")]
        public async Task DownloadRefusesAMismatchedPackageAndRemovesThePartialFile(string version, string tamper)
        {
            using (var client = new ReleaseFeedClient())
            {
                ReleaseEntry release = (await client.GetAsync(backend.Url, default)).Releases.Single(r => r.Version == version);
                // One byte more than the real package.
                if (tamper == "size") release.Package.Bytes++;
                if (tamper == "hash") release.Package.Sha256 = new string('0', 64);
                // Folders that already exist are remembered, so only the ones this download
                // creates are checked and removed.
                string[] before = Directory.Exists(AppPaths.Updates) ? Directory.GetDirectories(AppPaths.Updates) : new string[0];
                var error = await Assert.ThrowsAsync<InvalidDataException>(() => client.DownloadAsync(backend.Url, release, null, default));
                // Each refusal names its cause: the length, the SHA-256, or the missing
                // executable.
                Assert.Contains(tamper == "size" ? "length" : tamper == "hash" ? "SHA-256" : "VersusCompanion.exe", error.Message);
                string[] created = Directory.GetDirectories(AppPaths.Updates).Except(before).ToArray();
                // A created folder may remain, but the partial file inside it must be gone.
                Assert.Empty(created.SelectMany(Directory.GetFiles));
                foreach (string folder in created) Directory.Delete(folder, true);
            }
        }
    }
}
