/*
 * Tests the game catalogue in three ways: GameCatalogueClient loading a feed over HTTP against a
 * hash manifest and falling back to a copy on disk, the static Parse refusing feeds the page
 * cannot show, and MainForm's catalogue page filtering, searching, expanding and opening entries.
 * Entry and Feed build the JSON by concatenation, and Manifest hashes whatever bytes it is given,
 * so a test can make the manifest agree or disagree with what the nested Server sends. Each test
 * instance owns a temporary folder, which Dispose deletes. Window tests run their form code
 * through WindowThread.Run and reach private members through FormMembers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Versus.Companion;
using Xunit;
using static Versus.Tests.FormMembers;

namespace Versus.Tests
{
    public class CatalogueTests : IDisposable
    {
        /// <summary>
        /// Every Server serves these bytes as the logo, and manifests hash them. The first test
        /// compares the file written to disk against these exact bytes.
        /// </summary>
        static readonly byte[] Logo = Encoding.UTF8.GetBytes(
            "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 1 1\"><rect x=\"0\" y=\"0\" width=\"1\" height=\"1\" fill=\"#336699\"/></svg>");

        /// <summary>
        /// Values are pasted in without escaping, so arguments must not contain quotes. The
        /// capabilities text is inserted raw, so callers can pass an array or a bare literal such
        /// as null. The image defaults to the id plus ".svg", and only one fixed id is marked
        /// featured.
        /// </summary>
        static string Entry(string id, string category, string edition, string status, string image = null, string capabilities = "[\"Overlay\"]")
        {
            return "{\"id\":\"" + id + "\",\"displayName\":\"" + id + "\",\"category\":\"" + category + "\",\"edition\":\"" + edition +
                "\",\"status\":\"" + status + "\",\"featureCount\":3,\"capabilities\":" + capabilities + ",\"image\":\"" + (image ?? id + ".svg") +
                "\",\"featured\":" + (id == "roblox" ? "true" : "false") + "}";
        }

        /// <summary>
        /// Wraps entries in the envelope with ok true and apiVersion 1. The parse test changes the
        /// version and the games array to get feeds that Parse refuses.
        /// </summary>
        static byte[] Feed(params string[] entries)
        {
            return Encoding.UTF8.GetBytes("{\"ok\":true,\"apiVersion\":1,\"games\":[" + string.Join(",", entries) + "]}");
        }

        /// <summary>
        /// Two categories cross two editions across three statuses. For example, Shooter and
        /// premium together leave only arena. The last entry's single capability is the text the
        /// page search finds in upper case.
        /// </summary>
        static readonly byte[] FourGames = Feed(
            Entry("roblox", "Sandbox", "community", "available"),
            Entry("arena", "Shooter", "premium", "preview"),
            Entry("builder", "Sandbox", "premium", "planned"),
            Entry("sniper", "Shooter", "community", "planned", null, "[\"Recoil trainer\"]"));

        static byte[] Manifest(byte[] catalogue, byte[] logo)
        {
            // Lowercase hex of the SHA-256 digest. BitConverter writes bytes 0xAB and 0x01 as
            // "AB-01", which becomes "ab01".
            Func<byte[], string> hash = data => BitConverter.ToString(SHA256.Create().ComputeHash(data)).Replace("-", "").ToLowerInvariant();
            // This timestamp is the UpdatedUtc that the first test expects back from both the live
            // load and the cached load.
            return Encoding.UTF8.GetBytes("{\"catalogueSha256\":\"" + hash(catalogue) + "\",\"logoSha256\":\"" + hash(logo) +
                "\",\"updatedUtc\":\"2026-08-02T10:30:00Z\"}");
        }

        // Serves the catalogue, manifest and logo on a free 127.0.0.1 port until disposed.
        sealed class Server : IDisposable
        {
            readonly HttpListener listener = new HttpListener();
            /// <summary>
            /// Base URL with a trailing slash, to which Load and GetAsync's callers append the
            /// catalogue paths.
            /// </summary>
            public readonly string Root;

            public Server(byte[] catalogue, byte[] manifest)
            {
                // Request paths map to fixed bodies. Only the manifest passed in decides whether
                // the hashes match what is served.
                var bodies = new Dictionary<string, byte[]> { { "/catalogue", catalogue }, { "/catalogue/manifest", manifest }, { "/catalogue/logo.svg", Logo } };
                // Binding port 0 lets the OS pick a free loopback port. The port is read back and
                // released so that HttpListener can register it as its prefix.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Root = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
                probe.Stop();
                listener.Prefixes.Add(Root);
                listener.Start();
                // Requests are answered one at a time on a pool thread. Once Dispose closes the
                // listener, GetContext throws, and the loop returns.
                Task.Run(delegate
                {
                    while (true)
                    {
                        HttpListenerContext context;
                        try { context = listener.GetContext(); } catch (Exception) { return; }
                        byte[] body = bodies[context.Request.Url.AbsolutePath];
                        context.Response.ContentLength64 = body.Length;
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                });
            }

            /// <summary>
            /// The folder is where the client keeps its copy of the catalogue and the logo between
            /// loads.
            /// </summary>
            public Task<GameCatalogueFeed> Load(GameCatalogueClient client, string folder)
            {
                return client.LoadAsync(new Uri(Root + "catalogue"), new Uri(Root + "catalogue/manifest"), new Uri(Root + "catalogue/logo.svg"), folder, CancellationToken.None);
            }

            /// <summary>
            /// After this, connections to Root fail. The fallback test relies on that to force the
            /// cached path.
            /// </summary>
            public void Dispose() { listener.Close(); }
        }

        // xunit makes one instance, and folder, per test.
        readonly string folder = Path.Combine(Path.GetTempPath(), "versus-catalogue-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }

        [Fact]
        public async Task LoadAsyncKeepsTheLiveCopyAndFallsBackToItWhenTheServerStops()
        {
            using (var client = new GameCatalogueClient())
            {
                // The manifest hashes match the catalogue and the logo that are served, so the
                // first load is accepted from the network.
                var server = new Server(FourGames, Manifest(FourGames, Logo));
                GameCatalogueFeed live;
                // The server is closed right after the first load, so the second Load below goes
                // to a port with nothing listening.
                try { live = await server.Load(client, folder); } finally { server.Dispose(); }
                Assert.False(live.Cached || live.ImageCached);
                Assert.Equal(new DateTime(2026, 8, 2, 10, 30, 0, DateTimeKind.Utc), live.UpdatedUtc);
                Assert.Equal(4, live.Games.Length);
                Assert.Equal(Logo, File.ReadAllBytes(Path.Combine(folder, GameCatalogueClient.LogoFile)));

                // With no server, LoadAsync must return the copy saved in the folder. It carries
                // both cached flags, the same timestamp and the same ids in the same order.
                var cached = await server.Load(client, folder);
                Assert.True(cached.Cached && cached.ImageCached);
                Assert.Equal(live.UpdatedUtc, cached.UpdatedUtc);
                Assert.Equal(live.Games.Select(g => g.Id), cached.Games.Select(g => g.Id));
            }
        }

        [Fact]
        public async Task LoadAsyncRefusesACatalogueOrLogoTheManifestDoesNotName()
        {
            using (var client = new GameCatalogueClient())
            {
                // The manifest gives the logo's hash for the catalogue. The served catalogue
                // therefore does not match, and with nothing saved in the folder yet, the load
                // throws InvalidDataException.
                using (var server = new Server(FourGames, Manifest(Logo, Logo)))
                    await Assert.ThrowsAsync<InvalidDataException>(() => server.Load(client, folder));

                // Only the logo hash disagrees here. The catalogue is still live (Cached false),
                // while ImageCached is true, so the served logo was not taken.
                using (var server = new Server(FourGames, Manifest(FourGames, Encoding.UTF8.GetBytes("<svg/>"))))
                {
                    var feed = await server.Load(client, folder);
                    Assert.False(feed.Cached);
                    Assert.True(feed.ImageCached);
                }
            }
        }

        [Fact]
        public async Task GetAsyncReadsTheBackendCatalogue()
        {
            using (var client = new GameCatalogueClient())
            using (var server = new Server(FourGames, new byte[0]))
            {
                var feed = await client.GetAsync(server.Root, CancellationToken.None);
                Assert.Equal(4, feed.Games.Length);
            }
        }

        [Theory]
        [InlineData("{\"ok\":true,\"apiVersion\":2,\"games\":[{\"id\":\"a\"}]}")]
        [InlineData("{\"ok\":true,\"apiVersion\":1,\"games\":[]}")]
        [InlineData("{\"ok\":true,\"apiVersion\":1,\"games\":[")]
        [InlineData("duplicate")]
        [InlineData("image")]
        [InlineData("capabilities")]
        public void ParseRefusesCataloguesThePageCannotShow(string json)
        {
            string a = Entry("a", "C", "", "");
            byte[] data = json == "duplicate" ? Feed(a, a) : json == "image" ? Feed(Entry("a", "C", "", "", "../../outside.svg")) :
                json == "capabilities" ? Feed(Entry("a", "C", "", "", null, "null")) : Encoding.UTF8.GetBytes(json);
            Assert.Throws<InvalidDataException>(() => GameCatalogueClient.Parse(data));
        }

        [Fact]
        public void ThePageShowsTheEmbeddedCopyThenFiltersSearchesExpandsAndOpensACatalogue()
        {
            WindowThread.Run(() =>
            {
                using (var form = new MainForm())
                {
                    // Fields are reached by name through reflection, so renaming them in MainForm
                    // breaks these lookups at run time.
                    var grid = (GameCatalogueGrid)Get(form, "gameCatalogueCards");
                    Func<GameCatalogueCard[]> cards = () => grid.Controls.OfType<GameCatalogueCard>().ToArray();
                    Func<string[]> shown = () => cards().Select(card => card.Game.Id).ToArray();
                    // Before anything is loaded, the page shows a single card, and the source
                    // label names the embedded copy.
                    Assert.Equal(new[] { "roblox" }, shown());
                    Assert.StartsWith("Embedded catalogue", ((Label)Get(form, "gameCatalogueSource")).Text);

                    // The parsed feed is put in the field and rendered directly, with no client or
                    // server. Filters are rendered first, so the category list holds the feed's
                    // categories.
                    Set(form, "gameCatalogue", GameCatalogueClient.Parse(FourGames));
                    Call(form, "RenderGameCatalogueFilters");
                    Call(form, "RenderGameCatalogue");
                    // Featured, then by status, then by name.
                    Assert.Equal(new[] { "roblox", "arena", "builder", "sniper" }, shown());
                    var category = (UiSelect)Get(form, "gameCatalogueCategory");
                    var edition = (UiSelect)Get(form, "gameCatalogueEdition");
                    var search = (UiInput)Get(form, "gameCatalogueSearch");
                    Assert.Equal(new object[] { "All categories", "Sandbox", "Shooter" }, category.Items);
                    // Changing a selection re-renders on its own, with no explicit render call.
                    category.SelectedItem = "Shooter";
                    Assert.Equal(new[] { "arena", "sniper" }, shown());
                    // Shooter gives arena and sniper. Index 2 keeps only arena, the single premium
                    // shooter, so that index is the premium option.
                    edition.SelectedIndex = 2;
                    Assert.Equal(new[] { "arena" }, shown());
                    // With all categories, the premium filter still applies, so arena and builder
                    // remain.
                    category.SelectedIndex = 0;
                    Assert.Equal(new[] { "arena", "builder" }, shown());
                    // The edition is reset first so that the search result depends only on the
                    // text.
                    edition.SelectedIndex = 0;
                    // The search also reads the capabilities, whatever their case.
                    search.Editor.Text = "RECOIL";
                    Assert.Equal(new[] { "sniper" }, shown());
                    search.Editor.Text = "";

                    // Expanding the second card and then the first leaves only the first expanded,
                    // so expanding one card collapses the others.
                    cards()[1].SetExpanded(true);
                    cards()[0].SetExpanded(true);
                    Assert.Equal(new[] { true, false, false, false }, cards().Select(card => card.Expanded));
                    // Not shown: the navigation button tells the open page.
                    var roblox = ((Dictionary<string, UiButton>)Get(form, "navigation"))["roblox"];
                    // Opening the second card leaves the navigation button unselected, while
                    // opening the first card selects it.
                    Call(form, "OpenGameCatalogueEntry", cards()[1], EventArgs.Empty);
                    Assert.False(roblox.Selected);
                    Call(form, "OpenGameCatalogueEntry", cards()[0], EventArgs.Empty);
                    Assert.True(roblox.Selected);
                }
            });
        }

        [Fact]
        public void AFirstLoadThatFailsShowsItsReasonOnThePage()
        {
            WindowThread.Run(() =>
            {
                using (var form = new MainForm())
                {
                    // Reading Handle creates the window handle before the load starts.
                    Assert.NotEqual(IntPtr.Zero, form.Handle);
                    // Clearing the feed leaves nothing earlier to show. Disposing the client makes
                    // the load fail, as the label check below confirms.
                    Set(form, "gameCatalogue", null);
                    ((GameCatalogueClient)Get(form, "gameCatalogueClient")).Dispose();
                    var load = (Task)Call(form, "LoadGameCatalogue", CancellationToken.None, false);
                    // Messages are pumped until the task has ended and the source label shows the
                    // failure text.
                    WindowThread.Pump(() => load.IsCompleted && ((Label)Get(form, "gameCatalogueSource")).Text == "Catalogue unavailable");
                    // The grid must hold exactly one control, named for the failure and still
                    // alive, rather than being empty.
                    var shown = Assert.Single(((GameCatalogueGrid)Get(form, "gameCatalogueCards")).Controls.Cast<Control>());
                    Assert.Equal("Catalogue unavailable", shown.AccessibleName);
                    Assert.False(shown.IsDisposed);
                }
            });
        }
    }
}
