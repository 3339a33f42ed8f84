using System;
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
        [Fact]
        public void ShowsTheReleaseSwapsTheCloseImageOnHoverAndCloses()
        {
            AutoUpdateHelper.ProductNameVersion = "MyApp 2.0.0";
            AutoUpdateHelper.Changelog = "- faster start";
            var popup = new Form_NewVersionAvailable();
            popup.Show();
            Application.DoEvents();

            Assert.Equal("MyApp 2.0.0", Find<Label>(popup, "label_ProductNameVersion").Text);
            Assert.Equal("- faster start", Find<RichTextBox>(popup, "richTextBox_ChangeLog").Text);
            var close = Find<Button>(popup, "button_Close");
            Image image = close.Image;
            Raise(close, "OnMouseEnter", EventArgs.Empty);
            Assert.NotSame(image, close.Image);
            close.PerformClick();
            Assert.True(popup.IsDisposed);
        }

        [Fact]
        public void HoldingTheLeftButtonOnTheBackgroundDragsThePopup()
        {
            using (var popup = new Form_NewVersionAvailable())
            {
                popup.Show();
                popup.Location = new Point(100, 100);
                var panel = Find<Panel>(popup, "panel_Main");

                Cursor.Position = new Point(150, 150);
                Raise(panel, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 41, 41, 0));
                Cursor.Position = new Point(180, 170);
                Raise(panel, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 71, 61, 0));
                Assert.Equal(new Point(130, 120), popup.Location);

                Raise(panel, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 71, 61, 0));
                Cursor.Position = new Point(300, 300);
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
                WaitFor(() => stepInfo.Text.EndsWith(" KB / 65536 KB"));

                Find<Button>(popup, "button_Close").PerformClick();
                WaitFor(() => Find<Label>(popup, "label_DownloadInfo").Text == "! Operation Aborted !");
                Assert.False(popup.IsDisposed);
                Assert.Same(download, Find<Panel>(popup, "panel_Buttom").Controls[0]);
            }
        }

        [Fact]
        public void CloseDuringTheExtractionAbortsItBeforeTheHelperIsBuilt()
        {
            // A small file, then 256 MB of zeros that take a while to unpack.
            var archive = new MemoryStream();
            using (var zip = new ZipArchive(archive, ZipArchiveMode.Create, true))
            {
                zip.CreateEntry("a.txt");
                using (Stream big = zip.CreateEntry("big.bin").Open())
                {
                    for (int i = 0; i < 4096; i++)
                    {
                        big.Write(new byte[65536], 0, 65536);
                    }
                }
            }
            AutoUpdateHelper.UpdateFileUrl = Serve(response =>
            {
                response.ContentLength64 = archive.Length;
                response.OutputStream.Write(archive.ToArray(), 0, (int)archive.Length);
            });
            using (var popup = new Form_NewVersionAvailable())
            {
                popup.Show();
                Find<Button>(popup, "button_Download").PerformClick();
                WaitFor(() => Find<Label>(popup, "label_StepInfo").Text == "a.txt");

                Find<Button>(popup, "button_Close").PerformClick();
                WaitFor(() => Find<Label>(popup, "label_DownloadInfo").Text == "! Operation Aborted !");
                Assert.False(File.Exists("Updater.exe"));
            }
            Directory.Delete("TempUpdate", true);
        }
    }
}
