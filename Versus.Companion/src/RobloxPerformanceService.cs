/*
 * Reads and rewrites the single FramerateCap integer in a Roblox settings XML file, and sets the
 * scheduling priority of a running Roblox player process. Every file read goes through
 * ReadAndValidate, which checks the file's existence and size and that it parses as XML before the
 * regex looks for exactly one FramerateCap node. ApplyFrameRateCap splices the new number into the
 * original text and writes the result to a temporary file beside the target. It validates that
 * file again and then swaps it in with File.Replace, which keeps the previous file as a
 * timestamped backup. ApplyPriority checks the executable's file name and then its full module
 * path before it changes the priority class.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace Versus.Companion
{
    internal static class RobloxPerformanceService
    {
        /// <summary>
        /// The byte ceiling for a settings file, also reused as the XML reader's character limit.
        /// </summary>
        public const int MaximumSettingsBytes = 1024 * 1024;

        /// <summary>
        /// Groups 1 to 3 are the opening tag, the signed number and the closing tag, so only group
        /// 2 is ever replaced and the tag's own spacing and quote style are kept. For example,
        /// `&lt;int name='FramerateCap'&gt;60&lt;/int&gt;` yields "60" as group 2.
        /// </summary>
        private static readonly Regex FrameRateNode = new Regex(
            "(<int\\s+name\\s*=\\s*[\"']FramerateCap[\"']\\s*>)(-?\\d+)(</int>)",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        public static string SettingsPath
        {
            get { return Path.Combine(AppPaths.RobloxRoot, "GlobalBasicSettings_13.xml"); }
        }

        /// <summary>
        /// Only -1 and four fixed caps pass; any other number, such as 90, makes ApplyFrameRateCap
        /// throw.
        /// </summary>
        public static bool IsSupportedFrameRateCap(int value)
        {
            return value == -1 || value == 60 || value == 120 || value == 144 || value == 240;
        }

        public static string FrameRateLabel(int value)
        {
            return value == -1 ? "Default (Roblox managed)" : value + " FPS";
        }

        public static int ReadFrameRateCap(string path)
        {
            string content = ReadAndValidate(path);
            Match match = FrameRateNode.Match(content);
            int value;
            // A second match counts as ambiguous, and TryParse also fails when the digit run
            // overflows an int.
            if (!match.Success || match.NextMatch().Success || !int.TryParse(match.Groups[2].Value, out value))
                throw new InvalidDataException("The Roblox FramerateCap setting is missing or ambiguous.");
            return value;
        }

        public static FrameRateApplyResult ApplyFrameRateCap(string path, int value)
        {
            return ApplyFrameRateCap(path, value, Path.Combine(AppPaths.Root, "Backups"));
        }

        /// <summary>
        /// Takes the backup directory as a parameter; the public overload supplies Backups under
        /// AppPaths.Root.
        /// </summary>
        internal static FrameRateApplyResult ApplyFrameRateCap(string path, int value, string backupDirectory)
        {
            if (!IsSupportedFrameRateCap(value))
                throw new ArgumentOutOfRangeException("value", "Use a Roblox-supported frame-rate choice from Default through 240 FPS.");
            string original = ReadAndValidate(path);
            Match match = FrameRateNode.Match(original);
            if (!match.Success || match.NextMatch().Success)
                throw new InvalidDataException("The Roblox FramerateCap setting is missing or ambiguous.");

            // Only the number's span is cut out and replaced. For example, with value 144,
            // ">60</int>" becomes ">144</int>" and all other text stays as it was read.
            string updated = original.Substring(0, match.Groups[2].Index) +
                             value +
                             original.Substring(match.Groups[2].Index + match.Groups[2].Length);
            string directory = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(backupDirectory);
            string backup = Path.Combine(
                backupDirectory,
                "GlobalBasicSettings_13-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" +
                Guid.NewGuid().ToString("N").Substring(0, 8) + ".xml");
            // The temporary file is placed in the target's own directory so that File.Replace
            // moves it within one volume.
            string temporary = Path.Combine(directory, ".versus-framerate-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.WriteAllText(temporary, updated, new UTF8Encoding(false));
                // Re-reads what was just written so that content which does not parse never
                // replaces the live file.
                ReadAndValidate(temporary);
                // Moves the temporary file over the target and saves the previous content under
                // the backup name.
                File.Replace(temporary, path, backup);
            }
            finally
            {
                // Cleans up the temporary file after any failure; if Replace never ran, the
                // original file is untouched.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
            return new FrameRateApplyResult { Value = value, BackupPath = backup };
        }

        public static ProcessPriorityClass ApplyPriority(int pid, string expectedPath, int index)
        {
            // Index 0 maps to Normal, 1 to AboveNormal and 2 to High.
            if (index < 0 || index > 2) throw new ArgumentOutOfRangeException("index");
            if (string.IsNullOrWhiteSpace(expectedPath) ||
                !string.Equals(Path.GetFileName(expectedPath), ProcessService.PlayerExecutable, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The selected process is not a verified Roblox player executable.");
            }
            ProcessPriorityClass priority =
                index == 2 ? ProcessPriorityClass.High : (index == 1 ? ProcessPriorityClass.AboveNormal : ProcessPriorityClass.Normal);
            using (Process process = Process.GetProcessById(pid))
            {
                if (process.HasExited) throw new InvalidOperationException("Roblox exited before its priority could be changed.");
                // The full path is compared again because the pid may now belong to a different
                // executable than the one that was selected.
                string currentPath = process.MainModule.FileName;
                if (!string.Equals(Path.GetFullPath(currentPath), Path.GetFullPath(expectedPath), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("The selected process identity changed before priority was applied.");
                process.PriorityClass = priority;
                // Returns the priority as read back from the process, not the requested value.
                return process.PriorityClass;
            }
        }

        public static string PriorityLabel(int index)
        {
            // Uses the same index mapping as ApplyPriority; any index other than 1 or 2 is
            // labelled Normal.
            return index == 2 ? "High" : (index == 1 ? "Above normal" : "Normal");
        }

        private static string ReadAndValidate(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("A Roblox settings path is required.", "path");
            FileInfo info = new FileInfo(path);
            if (!info.Exists) throw new FileNotFoundException("Roblox has not created GlobalBasicSettings_13.xml yet.", path);
            // An empty file is rejected the same way as an oversized one.
            if (info.Length <= 0 || info.Length > MaximumSettingsBytes)
                throw new InvalidDataException("The Roblox settings file size is invalid.");
            string content = File.ReadAllText(path, Encoding.UTF8);
            // DTDs are prohibited and no resolver is set, so no external entities load. The parsed
            // document is discarded; the parse only proves the text is well-formed, and the raw
            // text is returned.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = MaximumSettingsBytes
            };
            using (var input = new StringReader(content))
            using (XmlReader reader = XmlReader.Create(input, settings))
            {
                var document = new XmlDocument { XmlResolver = null };
                document.Load(reader);
            }
            return content;
        }
    }
}
