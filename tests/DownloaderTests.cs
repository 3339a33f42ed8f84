/*
 * Checks Downloader against a local HTTP server started by Serve. A 300 KB archive of random bytes
 * must arrive byte for byte in Downloader.UpdateFile, with a size report first and a progress
 * report at the end. A 404 answer must reach the worker's completion as its error, not be caught
 * on the way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Xunit;

namespace AutoUpdateHelper.Tests
{
    public class DownloaderTests : InWorkingFolder
    {
        [Fact]
        public void FetchesTheArchiveIntoTempUpdateWithProgress()
        {
            // 300 × 1024 bytes, so ContentLength / 1024 gives 300 KB for the first report; seed 7
            // makes the content the same on every run.
            var archive = new byte[300 * 1024];
            new Random(7).NextBytes(archive);
            AutoUpdateHelper.UpdateFileUrl = Serve(response =>
            {
                response.ContentLength64 = archive.Length;
                response.OutputStream.Write(archive, 0, archive.Length);
            });
            // File.Create does not make missing folders, so TempUpdate has to exist before the
            // download starts.
            Directory.CreateDirectory("TempUpdate");
            var progress = new List<Tuple<int, object>>();

            var completed = RunWorker(Downloader.DownloadUpdateFile,
                (sen, eve) => progress.Add(Tuple.Create(eve.ProgressPercentage, eve.UserState)));

            Assert.Null(completed.Error);
            Assert.Equal(archive, File.ReadAllBytes(Downloader.UpdateFile));
            // The first report has percentage -1 and the size in KB; in the last one the received
            // count equals the size, both 307200 / 1024 = 300.
            Assert.Equal(Tuple.Create(-1, (object)300), progress[0]);
            Assert.Equal(Tuple.Create(300, (object)"300 KB / 300 KB"), progress[progress.Count - 1]);
        }

        [Fact]
        public void AMissingArchiveReachesTheFormAsAnError()
        {
            AutoUpdateHelper.UpdateFileUrl = Serve(response => response.StatusCode = 404);
            Directory.CreateDirectory("TempUpdate");

            var completed = RunWorker(Downloader.DownloadUpdateFile, (sen, eve) => { });

            // GetResponse throws a WebException on the 404, and RunWorker returns it through
            // RunWorkerCompletedEventArgs.Error.
            Assert.IsType<WebException>(completed.Error);
        }
    }
}
