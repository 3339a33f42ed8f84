using System.ComponentModel;
using System.IO;
using System.Net;

namespace AutoUpdateHelper
{
    /// <summary>
    /// Fetches the update archive at AutoUpdateHelper.UpdateFileUrl into TempUpdate.
    /// </summary>
    static class Downloader
    {
        /// <summary>
        /// Where the archive is saved. Extractor opens it from here.
        /// </summary>
        internal static readonly string UpdateFile = Path.Combine("TempUpdate", "UpdateFile.zip");

        internal static void DownloadUpdateFile(BackgroundWorker bWorker)
        {
            // Failures (an address that does not answer, a missing file) are left to the form,
            // which shows them and closes.
            WebRequest request = WebRequest.Create(AutoUpdateHelper.UpdateFileUrl);
            using (WebResponse response = request.GetResponse())
            using (Stream source = response.GetResponseStream())
            using (FileStream target = File.Create(UpdateFile))
            {
                // The bar counts kilobytes. ContentLength is -1 when the size is not known, and
                // the text then shows only what has arrived.
                long size = response.ContentLength;
                if (size > 0)
                {
                    bWorker.ReportProgress(-1, (int)(size / 1024));
                }
                byte[] buffer = new byte[8192];
                long received = 0;
                int read;
                while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    if (bWorker.CancellationPending)
                    {
                        // Aborting drops the connection instead of reading the rest on close.
                        request.Abort();
                        return;
                    }
                    target.Write(buffer, 0, read);
                    received += read;
                    bWorker.ReportProgress((int)(received / 1024), size > 0
                        ? string.Format("{0} KB / {1} KB", received / 1024, size / 1024)
                        : string.Format("{0} KB", received / 1024));
                }
            }
        }
    }
}
