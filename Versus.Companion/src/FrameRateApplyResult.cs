/*
 * Holds the frame-rate value that was written and the path of the backup file kept beside it.
 */
namespace Versus.Companion
{
    internal sealed class FrameRateApplyResult
    {
        public int Value;
        public string BackupPath = "";
    }
}
