using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Versus.Companion
{
    /// <summary>
    /// The user's choices, kept as JSON in AppPaths.SettingsFile. A key missing from the file keeps
    /// its default.
    /// </summary>
    [DataContract]
    internal sealed class CompanionSettings
    {
        [DataMember] public string PlayerPath;
        [DataMember] public string LogFolder;
        [DataMember] public string RuntimeServerUrl;
        [DataMember] public bool CheckUpdatesOnStartup;
        [DataMember] public int RobloxFrameRateCap;
        [DataMember] public int RobloxProcessPriority;
        [DataMember] public bool RobloxAutoApplyPriority;
        [DataMember] public bool StreamerMode;
        [DataMember] public int OverlayAccent;
        [DataMember] public int OverlayAnchor;
        [DataMember] public int OverlayOpacity;
        [DataMember] public int OverlayInset;

        public CompanionSettings() { Defaults(); }

        // The serializer does not run constructors, so the defaults are set before it fills the
        // keys the file has.
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context) { Defaults(); }

        private void Defaults()
        {
            PlayerPath = "";
            LogFolder = "";
            RuntimeServerUrl = "http://127.0.0.1:5080";
            CheckUpdatesOnStartup = true;
            RobloxFrameRateCap = -1;
            OverlayAnchor = 1;
            OverlayOpacity = 88;
            OverlayInset = 14;
        }

        /// <summary>
        /// A missing file gives the defaults. A file that cannot be read also gives the defaults,
        /// and the reason is returned in warning so the user is told once the window is shown.
        /// </summary>
        public static CompanionSettings Load(string path, out string warning)
        {
            warning = "";
            if (!File.Exists(path))
                return new CompanionSettings();
            try
            {
                using (FileStream stream = File.OpenRead(path))
                {
                    if (stream.Length > 64 * 1024)
                        throw new InvalidDataException("The settings file exceeds 64 KiB.");
                    return (CompanionSettings)new DataContractJsonSerializer(typeof(CompanionSettings)).ReadObject(stream)
                        ?? throw new InvalidDataException("The settings file is empty.");
                }
            }
            catch (Exception ex)
            {
                warning = "Settings could not be read, so the defaults are in use: " + ex.GetBaseException().Message;
                return new CompanionSettings();
            }
        }

        /// <summary>
        /// Written to a temporary file first, so a failed write never leaves a half-written file.
        /// </summary>
        public void Save(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + ".tmp";
            using (FileStream stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                new DataContractJsonSerializer(typeof(CompanionSettings)).WriteObject(stream, this);
            if (File.Exists(path))
                File.Delete(path);
            File.Move(temp, path);
        }
    }
}
