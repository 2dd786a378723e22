/*
 * Fetches a JSON release feed over HTTP, checks it against a strict contract, picks the newest
 * release, and downloads that release's zip package to a per-attempt folder under
 * AppPaths.Updates. GetAsync reads a size-capped body and hands the text to ParseJson, whose
 * checks reject any feed that breaks the rules. DownloadAsync revalidates the package manifest,
 * streams to a partial file while enforcing the declared length, then checks the SHA-256 and the
 * zip contents before renaming the file. Both network methods share one HttpClient owned by the
 * instance, so they must not be called after Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Versus.Companion
{
    /// <summary>
    /// Owns a single HttpClient for its lifetime; the static parsing and version helpers need no
    /// instance and keep working after disposal.
    /// </summary>
    internal sealed class ReleaseFeedClient : IDisposable
    {
        /// <summary>
        /// 512 KiB (524288 bytes), applied to the advertised length, the streamed body and the
        /// UTF-8 size of the JSON text.
        /// </summary>
        public const int MaximumFeedBytes = 512 * 1024;
        /// <summary>
        /// 100 MiB (104857600 bytes), the upper bound for both the manifest's declared size and the
        /// bytes actually streamed.
        /// </summary>
        public const long MaximumPackageBytes = 100L * 1024L * 1024L;
        /// <summary>
        /// Three dot-separated numbers of one to four digits each, so every part fits in an int and
        /// int.Parse cannot overflow.
        /// </summary>
        private static readonly Regex VersionPattern = new Regex(
            "^[0-9]{1,4}\\.[0-9]{1,4}\\.[0-9]{1,4}$",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// Exactly 64 hex digits in either case, which is why the hash comparison in DownloadAsync
        /// ignores case.
        /// </summary>
        private static readonly Regex HashPattern = new Regex(
            "^[0-9a-f]{64}$",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        /// <summary>
        /// The file name must start with a letter or digit, may hold up to 119 more characters from
        /// a small set, and has no further slashes, so the package stays directly under
        /// releases/files/.
        /// </summary>
        private static readonly Regex PackagePathPattern = new Regex(
            @"^releases/files/[A-Za-z0-9][A-Za-z0-9._-]{0,119}\.zip$",
            RegexOptions.CultureInvariant);
        private readonly HttpClient client;
        private bool disposed;

        public ReleaseFeedClient()
        {
            // Redirects are not followed, so a 3xx reply reaches the callers as a non-success
            // status and is rejected rather than fetched from another host.
            client = new HttpClient(new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            });
            // Outer limit for any request; each call also links its own shorter or equal timeout
            // to the caller's token.
            client.Timeout = TimeSpan.FromMinutes(3);
            client.DefaultRequestHeaders.UserAgent.ParseAdd("VersusExternalLab/1.0.0");
        }

        public async Task<ReleaseFeed> GetAsync(
            string baseUrl,
            CancellationToken token)
        {
            ThrowIfDisposed();
            // The feed lives at a fixed /releases path under the normalized base URL.
            Uri uri = new Uri(
                RuntimeServerClient.NormalizeBaseUrl(baseUrl) + "/releases",
                UriKind.Absolute);
            using (CancellationTokenSource attempt = CancellationTokenSource
                .CreateLinkedTokenSource(token))
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, uri))
            {
                // The feed gets only ten seconds, while cancellation of the caller's token still
                // propagates through the linked source.
                attempt.CancelAfter(TimeSpan.FromSeconds(10));
                // Headers are read first so the Content-Length check can reject an oversized feed
                // before any body bytes are buffered.
                using (HttpResponseMessage response = await client.SendAsync(
                    request,
                    HttpCompletionOption.ResponseHeadersRead,
                    attempt.Token).ConfigureAwait(false))
                {
                    if (response.Content.Headers.ContentLength.HasValue
                        && response.Content.Headers.ContentLength.Value > MaximumFeedBytes)
                    {
                        throw new InvalidDataException("The release feed is too large.");
                    }

                    // The body is read under the same cap even when Content-Length is absent or
                    // understated, and this happens before the status check, so error bodies are
                    // bounded too.
                    byte[] body = await ReadBoundedAsync(
                        response.Content,
                        MaximumFeedBytes,
                        attempt.Token).ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new HttpRequestException(
                            "Release feed returned HTTP " + (int)response.StatusCode + ".");
                    }

                    return ParseJson(Encoding.UTF8.GetString(body));
                }
            }
        }

        internal static ReleaseFeed ParseJson(string json)
        {
            // The size is measured in UTF-8 bytes, matching the limit used on the wire, not in
            // characters.
            if (string.IsNullOrWhiteSpace(json) || Encoding.UTF8.GetByteCount(json) > MaximumFeedBytes)
            {
                throw new InvalidDataException("The release feed is empty or too large.");
            }

            ReleaseFeed feed;
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                feed = (ReleaseFeed)new DataContractJsonSerializer(typeof(ReleaseFeed)).ReadObject(stream);
            }

            // Only version 1 of the stable channel with between 1 and 50 releases is accepted; the
            // Ok flag must also be true.
            if (feed == null || !feed.Ok || feed.ApiVersion != 1 || feed.Channel != "stable"
                || feed.Releases == null || feed.Releases.Length < 1 || feed.Releases.Length > 50)
            {
                throw new InvalidDataException("The release feed contract is invalid.");
            }

            DateTime timestamp;
            // The parsed value is thrown away; only the fact that the timestamp parses is checked.
            if (!DateTime.TryParse(feed.GeneratedUtc, null,
                DateTimeStyles.RoundtripKind, out timestamp))
            {
                throw new InvalidDataException("The release feed timestamp is invalid.");
            }

            // Ordinal set used to reject duplicate versions, so Latest never has to break a tie
            // between equal versions.
            HashSet<string> versions = new HashSet<string>(StringComparer.Ordinal);
            foreach (ReleaseEntry release in feed.Releases)
            {
                // HashSet.Add returns false on a repeated version, which makes a duplicate fail
                // the same check as a malformed entry.
                if (release == null
                    || !VersionPattern.IsMatch(release.Version ?? "")
                    || !versions.Add(release.Version)
                    || !ValidText(release.Title, 100)
                    || !ValidText(release.Summary, 600)
                    || release.Changes == null
                    || release.Changes.Length < 1 || release.Changes.Length > 30)
                {
                    throw new InvalidDataException("A release entry is invalid.");
                }

                if (!DateTime.TryParse(release.ReleasedUtc, null,
                    DateTimeStyles.RoundtripKind, out timestamp))
                {
                    throw new InvalidDataException("A release timestamp is invalid.");
                }

                // Each change line must be non-blank text of at most 500 characters, and there
                // must be 1 to 30 of them.
                if (release.Changes.Any(change => !ValidText(change, 500)))
                {
                    throw new InvalidDataException("A release change is invalid.");
                }

                // A release with no package passes; a present package must satisfy every manifest
                // rule.
                ValidatePackage(release.Package);
            }

            // The roadmap may be empty but must exist, and may hold at most 50 items.
            if (feed.Roadmap == null || feed.Roadmap.Length > 50)
            {
                throw new InvalidDataException("The roadmap is invalid.");
            }

            foreach (RoadmapEntry item in feed.Roadmap)
            {
                if (item == null || !ValidId(item.Id) || !ValidText(item.Title, 100)
                    || !ValidText(item.Status, 40) || !ValidText(item.Detail, 600))
                {
                    throw new InvalidDataException("A roadmap entry is invalid.");
                }
            }

            return feed;
        }

        /// <summary>
        /// Returns null for a missing or empty feed; otherwise orders numerically by major, minor,
        /// then patch, so 1.10.0 ranks above 1.9.9. VersionParts throws if any entry has a
        /// malformed version.
        /// </summary>
        public static ReleaseEntry Latest(ReleaseFeed feed)
        {
            if (feed == null || feed.Releases == null || feed.Releases.Length == 0)
            {
                return null;
            }

            return feed.Releases
                .OrderByDescending(item => VersionParts(item.Version)[0])
                .ThenByDescending(item => VersionParts(item.Version)[1])
                .ThenByDescending(item => VersionParts(item.Version)[2])
                .First();
        }

        /// <summary>
        /// Numeric part-by-part comparison: for "1.10.0" against "1.9.3" the minor parts 10 and 9
        /// differ, so the result is positive. Either argument failing the version pattern throws
        /// InvalidDataException.
        /// </summary>
        public static int CompareVersions(string left, string right)
        {
            int[] a = VersionParts(left);
            int[] b = VersionParts(right);
            for (int index = 0; index < 3; index++)
            {
                if (a[index] != b[index])
                {
                    return a[index].CompareTo(b[index]);
                }
            }

            return 0;
        }

        public async Task<DownloadedUpdate> DownloadAsync(
            string baseUrl,
            ReleaseEntry release,
            IProgress<string> progress,
            CancellationToken token)
        {
            ThrowIfDisposed();
            if (release == null || release.Package == null)
            {
                throw new InvalidOperationException("This release does not publish an update package.");
            }

            // Checked again here because the entry may not have come through ParseJson.
            ValidatePackage(release.Package);
            string root = RuntimeServerClient.NormalizeBaseUrl(baseUrl);
            Uri uri = new Uri(root + "/" + release.Package.Path, UriKind.Absolute);
            AppPaths.Ensure();
            // The version plus the first 8 hex characters of a new GUID gives each attempt its own
            // folder, so a retry never collides with an earlier file.
            string folder = Path.Combine(
                AppPaths.Updates,
                release.Version + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(folder);
            string partial = Path.Combine(folder, "VersusCompanion-" + release.Version + ".zip.partial");
            string final = Path.Combine(folder, "VersusCompanion-" + release.Version + ".zip");
            long downloaded = 0;

            try
            {
                using (CancellationTokenSource attempt = CancellationTokenSource
                    .CreateLinkedTokenSource(token))
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, uri))
                {
                    // Downloads get three minutes, the same as the client-wide timeout.
                    attempt.CancelAfter(TimeSpan.FromMinutes(3));
                    using (HttpResponseMessage response = await client.SendAsync(
                        request,
                        HttpCompletionOption.ResponseHeadersRead,
                        attempt.Token).ConfigureAwait(false))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            throw new HttpRequestException(
                                "Update download returned HTTP " + (int)response.StatusCode + ".");
                        }

                        // A missing Content-Length becomes -1, which can never equal a validated
                        // size of at least 1024, so servers that omit the header are rejected.
                        long advertised = response.Content.Headers.ContentLength ?? -1;
                        if (advertised != release.Package.Bytes)
                        {
                            throw new InvalidDataException(
                                "The update package length does not match its manifest.");
                        }

                        using (Stream network = await response.Content.ReadAsStreamAsync()
                            .ConfigureAwait(false))
                        using (FileStream output = new FileStream(
                            partial,
                            FileMode.CreateNew,
                            FileAccess.Write,
                            FileShare.None,
                            64 * 1024,
                            true))
                        {
                            byte[] buffer = new byte[64 * 1024];
                            while (true)
                            {
                                int read = await network.ReadAsync(buffer, 0, buffer.Length, attempt.Token)
                                    .ConfigureAwait(false);
                                if (read == 0)
                                {
                                    break;
                                }

                                downloaded += read;
                                // Checked before writing, so at most one buffer beyond the
                                // declared size is ever read and none of it reaches disk.
                                if (downloaded > release.Package.Bytes || downloaded > MaximumPackageBytes)
                                {
                                    throw new InvalidDataException(
                                        "The update package exceeded its manifest size.");
                                }

                                await output.WriteAsync(buffer, 0, read, attempt.Token)
                                    .ConfigureAwait(false);
                                if (progress != null)
                                {
                                    // Sizes are shown in MiB to one decimal; 5242880 bytes of a
                                    // 10485760-byte package reads "5.0 / 10.0 MiB".
                                    progress.Report("Downloading update: "
                                        + (downloaded / 1048576.0).ToString("0.0")
                                        + " / " + (release.Package.Bytes / 1048576.0).ToString("0.0")
                                        + " MiB");
                                }
                            }
                        }
                    }
                }

                // Catches a stream that ends early, since the loop only stops on a zero-length
                // read.
                if (downloaded != release.Package.Bytes)
                {
                    throw new InvalidDataException("The update package download is incomplete.");
                }

                // Hashing runs on the closed partial file, after the write stream has been
                // disposed.
                string actual = Sha256(partial);
                if (!string.Equals(actual, release.Package.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("The update package SHA-256 does not match its manifest.");
                }

                using (FileStream packageStream = File.OpenRead(partial))
                using (ZipArchive archive = new ZipArchive(packageStream, ZipArchiveMode.Read))
                {
                    // The executable must sit at the archive root; backslash separators are
                    // normalized first, so an entry named in either style matches.
                    bool found = archive.Entries.Any(entry =>
                        string.Equals(
                            entry.FullName.Replace('\\', '/'),
                            "VersusCompanion.exe",
                            StringComparison.OrdinalIgnoreCase));
                    if (!found)
                    {
                        throw new InvalidDataException("The update package does not contain VersusCompanion.exe.");
                    }
                }

                // The final name appears only after length, hash and contents have all passed, so
                // a file with the .zip name has been verified.
                File.Move(partial, final);
                // The returned hash is the lowercase value computed locally, not the manifest's
                // original casing.
                return new DownloadedUpdate
                {
                    Path = final,
                    Sha256 = actual,
                    Bytes = downloaded
                };
            }
            catch
            {
                // Any failure, including cancellation, removes the partial file before the
                // exception is rethrown unchanged.
                if (File.Exists(partial))
                {
                    File.Delete(partial);
                }

                throw;
            }
        }

        /// <summary>
        /// Null means the release ships no package and is accepted; a present manifest needs a
        /// matching path, a 64-digit hash and a size from 1024 bytes to MaximumPackageBytes.
        /// </summary>
        private static void ValidatePackage(ReleasePackageInfo package)
        {
            if (package == null)
            {
                return;
            }

            if (!PackagePathPattern.IsMatch(package.Path ?? "")
                || !HashPattern.IsMatch(package.Sha256 ?? "")
                || package.Bytes < 1024 || package.Bytes > MaximumPackageBytes)
            {
                throw new InvalidDataException("An update package manifest is invalid.");
            }
        }

        /// <summary>
        /// Rejects null, blank, over-length or NUL-containing text; length counts UTF-16
        /// characters, not bytes.
        /// </summary>
        private static bool ValidText(string value, int maximum)
        {
            return !string.IsNullOrWhiteSpace(value)
                && value.Length <= maximum
                && value.IndexOf('\0') < 0;
        }

        /// <summary>
        /// Allows up to 80 characters of letters, digits, dot, underscore and hyphen;
        /// char.IsLetterOrDigit also admits non-ASCII letters and digits.
        /// </summary>
        private static bool ValidId(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length > 80)
            {
                return false;
            }

            return value.All(character =>
                char.IsLetterOrDigit(character)
                || character == '.'
                || character == '_'
                || character == '-');
        }

        /// <summary>
        /// Leading zeros are accepted and dropped, so "01.2.3" yields [1, 2, 3] and compares equal
        /// to "1.2.3".
        /// </summary>
        private static int[] VersionParts(string value)
        {
            if (!VersionPattern.IsMatch(value ?? ""))
            {
                throw new InvalidDataException("A release version is invalid.");
            }

            return value.Split('.').Select(int.Parse).ToArray();
        }

        /// <summary>
        /// Copies the stream into memory and fails as soon as the next chunk would pass the limit;
        /// a body of exactly the maximum is allowed. For example, 524000 buffered bytes plus a
        /// 8192-byte read exceeds 524288 and throws.
        /// </summary>
        private static async Task<byte[]> ReadBoundedAsync(
            HttpContent content,
            int maximum,
            CancellationToken token)
        {
            using (Stream input = await content.ReadAsStreamAsync().ConfigureAwait(false))
            using (MemoryStream output = new MemoryStream())
            {
                byte[] buffer = new byte[8192];
                while (true)
                {
                    int read = await input.ReadAsync(buffer, 0, buffer.Length, token)
                        .ConfigureAwait(false);
                    if (read == 0)
                    {
                        return output.ToArray();
                    }

                    if (output.Length + read > maximum)
                    {
                        throw new InvalidDataException("The release feed is too large.");
                    }

                    output.Write(buffer, 0, read);
                }
            }
        }

        private static string Sha256(string path)
        {
            using (SHA256 hash = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                // BitConverter yields dash-separated uppercase pairs, so the dashes are stripped
                // and the result lowercased to 64 hex characters.
                return BitConverter.ToString(hash.ComputeHash(stream))
                    .Replace("-", "")
                    .ToLowerInvariant();
            }
        }

        private void ThrowIfDisposed()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("ReleaseFeedClient");
            }
        }

        /// <summary>
        /// A repeated call does nothing; after the first call, both network methods throw
        /// ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            client.Dispose();
        }
    }
}
