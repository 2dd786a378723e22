using System;
using System.Text.RegularExpressions;

namespace Versus.Companion
{
    /// <summary>
    /// Cleans text before it is shown or stored: each line that carries a credential is replaced
    /// whole, and in the other lines the home folder and the user's name are masked.
    /// </summary>
    internal static class Privacy
    {
        /// <summary>
        /// LogClassifier files this exact text under "Privacy".
        /// </summary>
        public const string Omitted = "[Sensitive line omitted]";

        /// <summary>
        /// Words that mark a credential: cookies (the game's session cookie is .ROBLOSECURITY),
        /// tokens, tickets and authorization headers. The JSON reader's "The token 'true' was
        /// expected", the reason an unreadable settings file gives, names a syntax token, not a credential.
        /// </summary>
        private static readonly Regex credential = new Regex(
            "cookie|token(?! '[^']*' was expected)|ticket|authorization|roblosecurity", RegexOptions.IgnoreCase);
        private static readonly string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        private static readonly string user = Environment.UserName ?? "";
        /// <summary>
        /// The name is masked only as a whole word, so a short name does not eat into other words.
        /// </summary>
        private static readonly Regex userName = user.Length == 0 ? null : new Regex(
            "(?<![A-Za-z0-9])" + Regex.Escape(user) + "(?![A-Za-z0-9])", RegexOptions.IgnoreCase);

        /// <summary>
        /// Null gives "". For example, "Cookie: a=1" becomes the omitted marker, and
        /// "C:\Users\bob\x.log" becomes "~\x.log" for the user bob.
        /// </summary>
        public static string Redact(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            string[] lines = text.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                if (credential.IsMatch(lines[i]))
                {
                    // A carriage return before the split newline is kept, so line endings survive.
                    lines[i] = lines[i].EndsWith("\r", StringComparison.Ordinal) ? Omitted + "\r" : Omitted;
                    continue;
                }
                if (home.Length > 0)
                    lines[i] = Regex.Replace(lines[i], Regex.Escape(home) + "(?![A-Za-z0-9])", "~",
                        RegexOptions.IgnoreCase);
                if (userName != null) lines[i] = userName.Replace(lines[i], "[user]");
            }
            return string.Join("\n", lines);
        }
    }
}
