/*
 * Drives Form_NewVersionAvailable on the test thread. The tests cover its title and changelog, the
 * close button's hover image, dragging by panel_Main, and Close pressed during download or
 * extraction. In those two cases the tests expect the work to be aborted and the form to stay
 * open. Controls are found by name, and their protected event methods are raised through
 * reflection. The download tests point the form at a local server from Serve and pump messages
 * with WaitFor until the form reaches the expected state.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace AutoUpdateHelper.Tests
{
    public class PopupTests : InWorkingFolder
    {
        static PopupTests()
        {
            // Without a sound card ALSA's default device holds up the next download by seconds
            // after each notification sound. Its null device takes the sound at once.
            string config = Path.Combine(Path.GetTempPath(), "AutoUpdateHelperTests.asoundrc");
            // The file holds one rule that sends the default PCM to the null plugin; setting the
            // variable in the static constructor makes it apply before any popup in this class
            // runs.
            File.WriteAllText(config, "pcm.!default { type null }\n");
            Environment.SetEnvironmentVariable("ALSA_CONFIG_PATH", config);
        }

        [Fact]
        public void ShowsTheReleaseSwapsTheCloseImageOnHoverAndCloses()
        {
            AutoUpdateHelper.ProductNameVersion = "MyApp 2.0.0";
            AutoUpdateHelper.Changelog = "- faster start";
            var popup = new Form_NewVersionAvailable();
            popup.Show();
            // DoEvents lets the newly shown form handle its pending messages before its controls
            // are read.
            Application.DoEvents();

            Assert.Equal("MyApp 2.0.0", Find<Label>(popup, "label_ProductNameVersion").Text);
            Assert.Equal("- faster start", Find<RichTextBox>(popup, "richTextBox_ChangeLog").Text);
            var close = Find<Button>(popup, "button_Close");
            Image image = close.Image;
            // OnMouseEnter is raised directly because no real pointer enters the button;
            // afterwards the button must hold a different Image object.
            Raise(close, "OnMouseEnter", EventArgs.Empty);
            Assert.NotSame(image, close.Image);
            close.PerformClick();
            // Close is expected to dispose the form, not only hide it.
            Assert.True(popup.IsDisposed);
        }

        [Fact]
        public void HoldingTheLeftButtonOnTheBackgroundDragsThePopup()
        {
            using (var popup = new Form_NewVersionAvailable())
            {
                popup.Show();
                // Location is set after Show so that the arithmetic below starts from a known
                // corner.
                popup.Location = new Point(100, 100);
                var panel = Find<Panel>(popup, "panel_Main");

                Cursor.Position = new Point(150, 150);
                // Pressing at screen point (150,150) with the form at (100,100) stores offset
                // (100-150, 100-150) = (-50,-50); the event's own coordinates are ignored because
                // the drag code reads Control.MousePosition.
                Raise(panel, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 41, 41, 0));
                Cursor.Position = new Point(180, 170);
                Raise(panel, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 71, 61, 0));
                // Moving the pointer to (180,170) places the form at (180-50, 170-50) = (130,120).
                Assert.Equal(new Point(130, 120), popup.Location);

                Raise(panel, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 71, 61, 0));
                Cursor.Position = new Point(300, 300);
                // After the release the move handler is unhooked, so moving the pointer to
                // (300,300) leaves the form where it was.
                Raise(panel, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, 191, 191, 0));
                Assert.Equal(new Point(130, 120), popup.Location);
            }
        }

        [Fact]
        public void CloseDuringTheDownloadAbortsItAndBringsBackTheDownloadButton()
        {
            // A slow server: 64 KB every 50 ms of a 64 MB archive, until the client hangs up.
            AutoUpdateHelper.UpdateFileUrl = Serve(response =>
            {
                // 1024 chunks of 65536 bytes make 64 MB, and 67108864 / 1024 shows as 65536 KB in
                // the step text.
                response.ContentLength64 = 1024 * 65536;
                for (int i = 0; i < 1024; i++)
                {
                    response.OutputStream.Write(new byte[65536], 0, 65536);
                    Thread.Sleep(50);
                }
            });
            using (var popup = new Form_NewVersionAvailable())
            {
                popup.Show();
                var download = Find<Button>(popup, "button_Download");
                var stepInfo = Find<Label>(popup, "label_StepInfo");
                download.PerformClick();
                // Waiting for the KB / 65536 KB text makes sure the worker is already inside its
                // read loop when Close is pressed.
                WaitFor(() => stepInfo.Text.EndsWith(" KB / 65536 KB"));

                Find<Button>(popup, "button_Close").PerformClick();
                // Close is expected to cancel the worker, not close the window; the Aborted text
                // shows that the cancellation has finished.
                WaitFor(() => Find<Label>(popup, "label_DownloadInfo").Text == "! Operation Aborted !");
                Assert.False(popup.IsDisposed);
                // After the abort, the download button is expected back as the first control of
                // panel_Buttom.
                Assert.Same(download, Find<Panel>(popup, "panel_Buttom").Controls[0]);
            }
        }

        [Fact]
        public void CloseDuringTheExtractionAbortsItBeforeTheHelperIsBuilt()
        {
            var archive = new MemoryStream();
            // The archive is built in memory with a single entry; leaveOpen true keeps the
            // MemoryStream usable after the zip is written.
            using (var zip = new ZipArchive(archive, ZipArchiveMode.Create, true))
            {
                zip.CreateEntry("a.txt");
            }
            AutoUpdateHelper.UpdateFileUrl = Serve(response =>
            {
                response.ContentLength64 = archive.Length;
                response.OutputStream.Write(archive.ToArray(), 0, (int)archive.Length);
            });
            using (var popup = new Form_NewVersionAvailable())
            {
                popup.Show();
                var hold = new HoldAt("a.txt");
                SynchronizationContext previous = SynchronizationContext.Current;
                // The form's new progress bar would put the window's context back in place.
                WindowsFormsSynchronizationContext.AutoInstall = false;
                // The context is swapped only around the click, so the worker started by the click
                // captures HoldAt while the rest of the test keeps the window's context.
                SynchronizationContext.SetSynchronizationContext(hold);
                Find<Button>(popup, "button_Download").PerformClick();
                SynchronizationContext.SetSynchronizationContext(previous);
                WindowsFormsSynchronizationContext.AutoInstall = true;
                // Step text a.txt means the worker is now blocked inside HoldAt.Post on that
                // report.
                WaitFor(() => Find<Label>(popup, "label_StepInfo").Text == "a.txt");

                // Close is pressed while the worker is held and the worker is released only
                // afterwards, so the cancellation request comes before the worker can move past
                // extraction.
                Find<Button>(popup, "button_Close").PerformClick();
                hold.Released.Set();
                WaitFor(() => Find<Label>(popup, "label_DownloadInfo").Text == "! Operation Aborted !");
                // No Updater.exe means the step after extraction never ran.
                Assert.False(File.Exists("Updater.exe"));
            }
        }

        /// <summary>
        /// Hands the form's worker events to the window as usual, but holds the worker where it
        /// reports the given step until Released is set, so Close comes in mid-extraction.
        /// </summary>
        private class HoldAt : SynchronizationContext
        {
            /// <summary>
            /// The test sets this to let the held worker continue.
            /// </summary>
            public readonly ManualResetEvent Released = new ManualResetEvent(false);
            /// <summary>
            /// Captured at construction, while the test thread still has the window's context, so
            /// Post can forward events to the window.
            /// </summary>
            private readonly SynchronizationContext window = SynchronizationContext.Current;
            private readonly string step;

            public HoldAt(string step)
            {
                this.step = step;
            }

            public override void Post(SendOrPostCallback d, object state)
            {
                // Post is called on the worker's thread, so it forwards first and then blocks
                // there; the window still receives the report that sets the step text while the
                // worker waits.
                window.Post(d, state);
                var progress = state as ProgressChangedEventArgs;
                // step.Equals compares against UserState, so a non-string state or a different
                // step name passes straight through.
                if (progress != null && step.Equals(progress.UserState))
                {
                    Released.WaitOne();
                }
            }
        }
    }
}
