using System.Runtime.Serialization;

namespace Versus.Companion
{
    /// <summary>
    /// The backend's release feed (GET /releases). The Name values are the JSON keys.
    /// </summary>
    [DataContract]
    internal sealed class ReleaseFeed
    {
        [DataMember(Name = "ok")] public bool Ok;
        [DataMember(Name = "apiVersion")] public int ApiVersion;
        [DataMember(Name = "channel")] public string Channel;
        [DataMember(Name = "generatedUtc")] public string GeneratedUtc;
        [DataMember(Name = "releases")] public ReleaseEntry[] Releases;
        [DataMember(Name = "roadmap")] public RoadmapEntry[] Roadmap;
    }

    [DataContract]
    internal sealed class ReleaseEntry
    {
        [DataMember(Name = "version")] public string Version;
        [DataMember(Name = "title")] public string Title;
        [DataMember(Name = "summary")] public string Summary;
        [DataMember(Name = "releasedUtc")] public string ReleasedUtc;
        [DataMember(Name = "changes")] public string[] Changes;
        /// <summary>
        /// Null while the release is announced but its package is not published.
        /// </summary>
        [DataMember(Name = "package")] public ReleasePackageInfo Package;
    }

    [DataContract]
    internal sealed class ReleasePackageInfo
    {
        /// <summary>
        /// Relative to the backend address, for example "releases/files/VersusCompanion-1.2.0.zip".
        /// </summary>
        [DataMember(Name = "path")] public string Path;
        [DataMember(Name = "sha256")] public string Sha256;
        [DataMember(Name = "bytes")] public long Bytes;
    }

    [DataContract]
    internal sealed class RoadmapEntry
    {
        [DataMember(Name = "id")] public string Id;
        [DataMember(Name = "title")] public string Title;
        [DataMember(Name = "status")] public string Status;
        [DataMember(Name = "detail")] public string Detail;
    }

    /// <summary>
    /// A package that passed the size, SHA-256 and content checks, under its final name.
    /// </summary>
    internal sealed class DownloadedUpdate
    {
        public string Path;
        public string Sha256;
        public long Bytes;
    }
}
