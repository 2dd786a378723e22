using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography.X509Certificates;
using Versus.Runtime;

namespace Versus.Companion
{
    /// <summary>The helper's answer, written as JSON to its stdout and read by DownloadService.VerifyInHelper.</summary>
    [DataContract]
    internal sealed class SignatureResult
    {
        [DataMember]
        public bool Valid;
        [DataMember]
        public string Publisher = "";
        [DataMember]
        public string Sha256 = "";
        [DataMember]
        public string Error = "";
    }

    /// <summary>
    /// Checks a file's Authenticode signature with Windows' WinVerifyTrust and requires the
    /// signer to be Roblox's publisher. Where WinVerifyTrust is not available the answer is
    /// always Valid=false with the reason, so nothing passes.
    /// </summary>
    internal static class SignatureVerifier
    {
        public const string RobloxPublisher = "Roblox Corporation";

        /// <summary>
        /// The --verify-signature helper mode of Program.Main: prints the result with the file's
        /// SHA-256 as JSON. Failures are part of the answer, so the helper still exits with 0.
        /// </summary>
        public static void Run(string path)
        {
            SignatureResult result = Verify(path);
            try { result.Sha256 = WindowsMemoryReader.Sha256(path); }
            catch (Exception ex) { result.Valid = false; result.Error = (result.Error.Length > 0 ? result.Error + " " : "") + "Could not hash the file: " + ex.Message; }
            using (Stream output = Console.OpenStandardOutput())
                new DataContractJsonSerializer(typeof(SignatureResult)).WriteObject(output, result);
        }

        /// <summary>The signature state without the hash; the scan uses this for each installation.</summary>
        public static SignatureResult Verify(string path)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return new SignatureResult { Error = "Windows signature verification (WinVerifyTrust) is not available on this platform, so the file is not approved." };
            if (!File.Exists(path))
                return new SignatureResult { Error = "File not found." };
            try
            {
                int trust = CheckTrust(path);
                if (trust != 0)
                    return new SignatureResult { Error = trust == TrustNoSignature ? "The file is not signed." : "Windows rejected the signature (0x" + trust.ToString("X8") + ")." };
                string publisher;
                using (var signer = X509Certificate.CreateFromSignedFile(path))
                using (var certificate = new X509Certificate2(signer))
                    publisher = certificate.GetNameInfo(X509NameType.SimpleName, false) ?? "";
                if (publisher != RobloxPublisher)
                    return new SignatureResult { Publisher = publisher, Error = "Signed by \"" + publisher + "\", not " + RobloxPublisher + "." };
                return new SignatureResult { Valid = true, Publisher = publisher };
            }
            catch (Exception ex)
            {
                return new SignatureResult { Error = "Signature check failed: " + ex.Message };
            }
        }

        private const int TrustNoSignature = unchecked((int)0x800B0100);
        /// <summary>WINTRUST_ACTION_GENERIC_VERIFY_V2: Authenticode with the default policy.</summary>
        private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        private static int CheckTrust(string path)
        {
            var file = new WinTrustFileInfo { Size = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo)), FilePath = path };
            IntPtr filePointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
            try
            {
                Marshal.StructureToPtr(file, filePointer, false);
                // No UI, no revocation check, a file subject, and Windows frees its state itself.
                var data = new WinTrustData { Size = (uint)Marshal.SizeOf(typeof(WinTrustData)), UiChoice = 2, RevocationChecks = 0, UnionChoice = 1, File = filePointer, StateAction = 0 };
                return WinVerifyTrust(new IntPtr(-1), GenericVerifyV2, ref data);
            }
            finally
            {
                Marshal.DestroyStructure(filePointer, typeof(WinTrustFileInfo));
                Marshal.FreeHGlobal(filePointer);
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            public uint Size;
            [MarshalAs(UnmanagedType.LPWStr)] public string FilePath;
            public IntPtr FileHandle;
            public IntPtr KnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustData
        {
            public uint Size;
            public IntPtr PolicyCallbackData;
            public IntPtr SipClientData;
            public uint UiChoice;
            public uint RevocationChecks;
            public uint UnionChoice;
            public IntPtr File;
            public uint StateAction;
            public IntPtr StateData;
            public IntPtr UrlReference;
            public uint ProviderFlags;
            public uint UiContext;
            public IntPtr SignatureSettings;
        }

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr window, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref WinTrustData data);
    }
}
