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
using Versus.Companion;
using Xunit;

namespace Versus.Tests
{
    public class CatalogueTests
    {
        static readonly byte[] Logo = Encoding.UTF8.GetBytes(
            "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 10 10\"><rect x=\"0\" y=\"0\" width=\"10\" height=\"10\" fill=\"#336699\"/></svg>");

        static string Entry(string id, string name, string category, string edition, string status, bool featured, string image = null, string capabilities = "[\"Overlay\"]")
        {
            return "{\"id\":\"" + id + "\",\"displayName\":\"" + name + "\",\"summary\":\"" + name + " tools\",\"category\":\"" + category +
                "\",\"edition\":\"" + edition + "\",\"status\":\"" + status + "\",\"featureCount\":3,\"capabilities\":" + capabilities +
                ",\"image\":\"" + (image ?? id + ".svg") + "\",\"featured\":" + (featured ? "true" : "false") + "}";
        }

        static byte[] Feed(params string[] entries)
        {
            return Encoding.UTF8.GetBytes("{\"ok\":true,\"apiVersion\":1,\"catalogueVersion\":\"2.0.0\",\"generatedUtc\":\"2026-08-02T10:00:00Z\",\"games\":[" +
                string.Join(",", entries) + "]}");
        }

        internal static readonly byte[] FourGames = Feed(
            Entry("roblox", "Roblox", "Sandbox", "community", "available", true),
            Entry("arena", "Arena Tactics", "Shooter", "premium", "preview", false),
            Entry("builder", "Block Builder", "Sandbox", "premium", "planned", false),
            Entry("sniper", "Long Shot", "Shooter", "community", "planned", false, null, "[\"Recoil trainer\"]"));

        static string Hash(byte[] data)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        static byte[] Manifest(byte[] catalogue, byte[] logo)
        {
            return Encoding.UTF8.GetBytes("{\"catalogueSha256\":\"" + Hash(catalogue) + "\",\"logoSha256\":\"" + Hash(logo) +
                "\",\"updatedUtc\":\"2026-08-02T10:30:00Z\"}");
        }

        /// <summary>Serves fixed bodies by path on a free 127.0.0.1 port until disposed.</summary>
        sealed class Server : IDisposable
        {
            readonly HttpListener listener = new HttpListener();
            public readonly string Root;

            public Server(Dictionary<string, byte[]> bodies)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Root = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
                probe.Stop();
                listener.Prefixes.Add(Root);
                listener.Start();
                Task.Run(delegate
                {
                    while (listener.IsListening)
                    {
                        HttpListenerContext context;
                        try { context = listener.GetContext(); } catch (Exception) { return; }
                        byte[] body;
                        context.Response.StatusCode = bodies.TryGetValue(context.Request.Url.AbsolutePath, out body) ? 200 : 404;
                        body = body ?? new byte[0];
                        context.Response.ContentLength64 = body.Length;
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                });
            }

            public Uri Url(string path) { return new Uri(Root + path.TrimStart('/')); }
            public void Dispose() { listener.Close(); }
        }

        static Server Serve(byte[] catalogue, byte[] manifest)
        {
            return new Server(new Dictionary<string, byte[]>
            {
                { "/catalogue", catalogue }, { "/catalogue/manifest", manifest }, { "/catalogue/logo.svg", Logo }
            });
        }

        static string TempFolder()
        {
            return Path.Combine(Path.GetTempPath(), "catalogue-tests-" + Guid.NewGuid().ToString("N"));
        }

        static Task<GameCatalogueFeed> Load(GameCatalogueClient client, Server server, string folder)
        {
            return client.LoadAsync(server.Url("/catalogue"), server.Url("/catalogue/manifest"), server.Url("/catalogue/logo.svg"), folder, CancellationToken.None);
        }

        [Fact]
        public async Task LoadAsync_keeps_the_live_copy_and_falls_back_to_it_when_the_server_stops()
        {
            string folder = TempFolder();
            using (var client = new GameCatalogueClient())
            {
                var server = Serve(FourGames, Manifest(FourGames, Logo));
                GameCatalogueFeed live;
                try { live = await Load(client, server, folder); } finally { server.Dispose(); }
                Assert.False(live.Cached);
                Assert.False(live.ImageCached);
                Assert.Equal(new DateTime(2026, 8, 2, 10, 30, 0, DateTimeKind.Utc), live.UpdatedUtc);
                Assert.Equal(4, live.Games.Length);
                Assert.Equal(Logo, File.ReadAllBytes(Path.Combine(folder, GameCatalogueClient.LogoFile)));

                var cached = await Load(client, server, folder);
                Assert.True(cached.Cached);
                Assert.True(cached.ImageCached);
                Assert.Equal(live.UpdatedUtc, cached.UpdatedUtc);
                Assert.Equal(live.Games.Select(g => g.Id), cached.Games.Select(g => g.Id));
            }
        }

        [Fact]
        public async Task LoadAsync_refuses_a_catalogue_the_manifest_does_not_name()
        {
            string folder = TempFolder();
            using (var client = new GameCatalogueClient())
            using (var server = Serve(FourGames, Manifest(Feed(Entry("roblox", "Roblox", "Sandbox", "community", "available", true)), Logo)))
            {
                await Assert.ThrowsAsync<InvalidDataException>(() => Load(client, server, folder));
                Assert.False(File.Exists(Path.Combine(folder, GameCatalogueClient.CatalogueFile)));
            }
        }

        [Fact]
        public async Task LoadAsync_keeps_the_live_catalogue_but_not_a_logo_the_manifest_does_not_name()
        {
            string folder = TempFolder();
            using (var client = new GameCatalogueClient())
            using (var server = Serve(FourGames, Manifest(FourGames, Encoding.UTF8.GetBytes("<svg/>"))))
            {
                var feed = await Load(client, server, folder);
                Assert.False(feed.Cached);
                Assert.True(feed.ImageCached);
                Assert.False(File.Exists(Path.Combine(folder, GameCatalogueClient.LogoFile)));
            }
        }

        [Fact]
        public async Task GetAsync_reads_the_backend_catalogue()
        {
            using (var client = new GameCatalogueClient())
            using (var server = Serve(FourGames, new byte[0]))
            {
                var feed = await client.GetAsync(server.Root, CancellationToken.None);
                Assert.Equal(new[] { "roblox", "arena", "builder", "sniper" }, feed.Games.Select(g => g.Id));
            }
        }

        public static IEnumerable<object[]> InvalidCatalogues()
        {
            yield return new object[] { "{\"ok\":true,\"apiVersion\":2,\"games\":[" + Entry("a", "A", "C", "community", "available", false) + "]}" };
            yield return new object[] { "{\"ok\":true,\"apiVersion\":1,\"games\":[]}" };
            yield return new object[] { Encoding.UTF8.GetString(Feed(Entry("a", "A", "C", "community", "available", false), Entry("a", "B", "C", "community", "available", false))) };
            yield return new object[] { Encoding.UTF8.GetString(Feed(Entry("a", "A", "C", "community", "available", false, "../../outside.svg"))) };
            yield return new object[] { Encoding.UTF8.GetString(Feed(Entry("a", "A", "C", "community", "available", false, null, "null"))) };
            yield return new object[] { "{\"ok\":true,\"apiVersion\":1,\"games\":[" };
        }

        [Theory]
        [MemberData(nameof(InvalidCatalogues))]
        public void Parse_refuses_catalogues_the_page_cannot_show(string json)
        {
            Assert.Throws<InvalidDataException>(() => GameCatalogueClient.Parse(Encoding.UTF8.GetBytes(json)));
        }
    }
}
