/*
 * Tests for two areas: redacting credentials and personal names from log text, and the layout and
 * selection behaviour of custom WinForms controls. The log test writes a file into a fresh temp
 * folder, polls it with LogTailer and checks each returned row. The Privacy.Redact tests cover
 * credential words, multi-line input, the home folder, the user name and null input. Each UI test
 * builds its controls inside a WindowThread.Run delegate and checks measured heights, child
 * bounds, kept selections and the effect of the wheel on a later click.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Versus.Companion;
using Xunit;
using static Versus.Tests.FormMembers;

namespace Versus.Tests
{
    public class UiKitTests
    {
        [Fact]
        public void ATailedLogLineCarryingTheSessionCookieIsStoredOnlyAsThePrivacyMarker()
        {
            // A unique folder per run keeps repeated runs apart, and the finally block deletes it
            // recursively even when an assertion fails.
            string folder = Path.Combine(Path.GetTempPath(), "versus-privacy-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                // The two lines end differently, with \r\n and then \n, yet both must come back as
                // rows without their endings. The credential line must be replaced whole by the
                // marker, with category "Privacy".
                File.WriteAllText(Path.Combine(folder, "0.1_Player_A.log"),
                    "Cookie: .ROBLOSECURITY=_|WARNING:-DO-NOT-SHARE-THIS\r\n[FLog::Output] ready\n");
                LogBatch batch = new LogTailer().Poll(folder);
                Assert.Equal(2, batch.Rows.Count);
                Assert.Equal("[Sensitive line omitted]", batch.Rows[0].Text);
                Assert.Equal("Privacy", batch.Rows[0].Category);
                Assert.Equal("[FLog::Output] ready", batch.Rows[1].Text);
            }
            finally { Directory.Delete(folder, true); }
        }

        /// <summary>
        /// Each case uses a different credential word in a different letter case, and each must
        /// replace the entire line.
        /// </summary>
        [Theory]
        [InlineData("Set-Cookie: session=abc")]
        [InlineData("[DFLog::HttpTrace] x-csrf-TOKEN 1f2e")]
        [InlineData("Using token 'a1b2' for the session")]
        [InlineData("Authentication ticket issued: 9981")]
        [InlineData("authorization: Bearer eyJhbGciOi")]
        public void EveryCredentialWordOmitsTheWholeLineInAnyCase(string line)
        {
            Assert.Equal("[Sensitive line omitted]", Privacy.Redact(line));
        }

        [Fact]
        public void OnlyTheCredentialLineOfAMultiLineTextIsOmittedAndLineEndingsSurvive()
        {
            // Only the middle line holds a credential word, and the expected text keeps both \r\n
            // separators, so redaction works line by line and keeps the original endings.
            Assert.Equal("PID 7\r\n[Sensitive line omitted]\r\nWindow visible",
                Privacy.Redact("PID 7\r\nlaunch ticket=abc\r\nWindow visible"));
        }

        [Fact]
        public void TheHomeFolderAndTheUserNameAreMaskedButOnlyAsAWholeName()
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string user = Environment.UserName;
            // The profile path followed by a separator becomes "~" plus that separator; on
            // Windows, home + "\logs" becomes "~\logs".
            string folder = Privacy.Redact("Log folder " + home + Path.DirectorySeparatorChar + "logs");
            Assert.Equal("Log folder ~" + Path.DirectorySeparatorChar + "logs", folder);
            // The upper-cased name is still masked, so matching ignores case. The next assertion
            // shows that a name with letters or digits on either side is left alone.
            Assert.Equal("Signed in as [user].", Privacy.Redact("Signed in as " + user.ToUpperInvariant() + "."));
            Assert.Equal("x" + user + "9", Privacy.Redact("x" + user + "9"));
            Assert.Equal("", Privacy.Redact(null));
        }

        [Fact]
        public void AStackPlacesChildrenInsideItsPaddingAndMeasuresBlocksAtTheInnerWidth()
        {
            WindowThread.Run(() =>
            {
                Panel fixedChild = new Panel { Height = 30 };
                // Two 120 px buttons with a 10 px gap need 250 px, so they share a line only when the
                // row gets more than the 245 px left inside the padding.
                UiRow row = new UiRow(new UiButton { Width = 120 }, new UiButton { Width = 120 });
                UiStack stack = new UiStack { Padding = new Padding(5, 7, 5, 3), Gap = 4 };
                stack.Controls.Add(fixedChild);
                stack.Controls.Add(row);
                // The height at 245 is greater than the height at 250, which shows the row wraps
                // at 245 but not at 250.
                int rowHeight = row.MeasureHeight(245);
                Assert.True(rowHeight > row.MeasureHeight(250));

                // The total is top padding 7, plus the fixed child 30, plus gap 4, plus the row,
                // plus bottom padding 3. The row is measured at 255 minus 5 and 5, which is 245.
                Assert.Equal(7 + 30 + 4 + rowHeight + 3, stack.MeasureHeight(255));
                stack.SetBounds(0, 0, 255, stack.MeasureHeight(255));
                stack.PerformLayout();
                Assert.Equal(new Rectangle(5, 7, 245, 30), fixedChild.Bounds);
                // The row sits at x 5, the left padding, and y 41, which is 7 plus 30 plus 4.
                Assert.Equal(new Rectangle(5, 41, 245, rowHeight), row.Bounds);
            });
        }

        [Fact]
        public void SettingItemsKeepsTheChosenItemAndOtherwiseChoosesTheFirst()
        {
            WindowThread.Run(() =>
            {
                UiSelect select = new UiSelect();
                select.SetItems(new[] { "PID 1", "PID 2" });
                // "PID 2" stays chosen while a new list still contains it. Without it, the first
                // item is chosen, and an empty list leaves index -1.
                select.SelectedIndex = 1;
                select.SetItems(new[] { "PID 3", "PID 2" });
                Assert.Equal("PID 2", select.SelectedItem);
                select.SetItems(new[] { "PID 4", "PID 5" });
                Assert.Equal("PID 4", select.SelectedItem);
                select.SetItems(new string[0]);
                Assert.Equal(-1, select.SelectedIndex);
            });
        }

        [Fact]
        public void AClickAfterTheWheelChoosesTheItemUnderThePointer()
        {
            WindowThread.Run(() =>
            {
                UiSelect select = new UiSelect();
                select.SetItems(Enumerable.Range(0, 10).Select(item => "Item " + item).ToArray());
                var list = new UiSelectList(select) { VisibleRows = 7 };
                int chosen = -1;
                list.ItemChosen += index => chosen = index;
                int row = Ui.S(36);
                // Move, wheel and click share one y offset. One notch of -120 sets FirstIndex to
                // 1, so the click picks item 2, one past the item at that offset before scrolling.
                Call(list, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, 5, row + 5, 0));
                Call(list, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 5, row + 5, -120));
                Assert.Equal(1, list.FirstIndex);
                Call(list, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, row + 5, 0));
                Assert.Equal(2, chosen);
            });
        }
    }
}
