using System;
using System.Text.RegularExpressions;

namespace Versus.Companion
{
    /// <summary>Which URLs the official download may use, and the build named in a URL or folder.</summary>
    internal static class DownloadPolicy
    {
        /// <summary>
        /// The official download page and the setup CDN. Hosts are compared exactly, so
        /// "setup.rbxcdn.com.example.net" or "evilroblox.com" are not accepted.
        /// </summary>
        private static readonly string[] OfficialHosts = { "www.roblox.com", "setup.rbxcdn.com" };
        /// <summary>A build is "version-" followed by hex digits, for example "version-0123456789abcdef".</summary>
        private static readonly Regex FolderBuild = new Regex("^version-[0-9a-f]+$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        /// <summary>The same at the start of a URL path segment, ended by "-" or the segment's end.</summary>
        private static readonly Regex SegmentBuild = new Regex("^version-[0-9a-f]+(?=-|$)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>Only HTTPS on the default port to one of the official hosts.</summary>
        public static bool IsAllowed(Uri uri)
        {
            if (uri == null || !uri.IsAbsoluteUri || uri.Scheme != Uri.UriSchemeHttps || !uri.IsDefaultPort) return false;
            foreach (var host in OfficialHosts)
                if (string.Equals(uri.Host, host, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>An allowed URL whose last path segment is a Windows executable.</summary>
        public static bool IsInstaller(Uri uri)
        {
            return IsAllowed(uri) && uri.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The build named by a path segment of the URL, either a whole segment
        /// (".../version-abc/RobloxPlayerInstaller.exe") or its prefix (".../version-abc-Roblox.exe");
        /// "" when the URL names none.
        /// </summary>
        public static string BuildFromUrl(Uri uri)
        {
            if (uri == null || !uri.IsAbsoluteUri) return "";
            foreach (var segment in uri.AbsolutePath.Split('/'))
            {
                var match = SegmentBuild.Match(segment);
                if (match.Success) return match.Value.ToLowerInvariant();
            }
            return "";
        }

        /// <summary>The build of a "version-&lt;hex&gt;" folder name, else "".</summary>
        public static string BuildFromFolder(string folder)
        {
            return folder != null && FolderBuild.IsMatch(folder) ? folder.ToLowerInvariant() : "";
        }
    }

    /// <summary>The build the official download route currently offers.</summary>
    internal sealed class OfferedBuild
    {
        public string Build = "";
        public string Host = "";
        public DateTime CheckedUtc;
    }

    /// <summary>An installer saved by DownloadService.Download; not run yet.</summary>
    internal sealed class DownloadedInstaller
    {
        public string Path = "";
        public long Bytes;
        public string Sha256 = "";
        public string Build = "";
    }
}
