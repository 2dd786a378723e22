using System;
using System.Windows.Forms;

namespace Versus.Companion
{
    internal static class Program
    {
        /// <summary>
        /// "--verify-signature path" runs the signature helper that DownloadService.VerifyInHelper
        /// starts: it prints one JSON answer and exits with 0. Anything else opens the window.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length == 2 && args[0] == "--verify-signature")
            {
                SignatureVerifier.Run(args[1]);
                return 0;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            AppPaths.Ensure();
            Application.Run(new MainForm());
            return 0;
        }
    }
}
