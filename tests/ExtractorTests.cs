/*
 * Builds a zip in TempUpdate with one folder entry and three files, then runs Extractor through
 * RunWorker. It checks the unpacked files, the lines written to ExtractedFiles.txt and the
 * percentages that were reported.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace AutoUpdateHelper.Tests
{
    public class ExtractorTests : InWorkingFolder
    {
        [Fact]
        public void UnpacksEveryFileWithItsFoldersAndListsThem()
        {
            Directory.CreateDirectory("TempUpdate");
            using (ZipArchive zip = ZipFile.Open(Downloader.UpdateFile, ZipArchiveMode.Create))
            {
                // A folder entry has an empty Name: it counts toward the progress but is neither
                // extracted nor listed.
                zip.CreateEntry("Assets/");
                foreach (string name in new[] { "readme.txt", "Assets/img/b.png", "App.exe.parent" })
                {
                    using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
                    {
                        writer.Write(name);
                    }
                }
            }
            var progress = new List<int>();

            var completed = RunWorker(Extractor.ExtractUpdateFile, (sen, eve) => progress.Add(eve.ProgressPercentage));

            Assert.Null(completed.Error);
            string nested = Path.Combine("Assets", "img", "b.png");
            Assert.Equal("Assets/img/b.png", File.ReadAllText(Path.Combine("TempUpdate", nested)));
            // Only App.exe.parent gets 1 in the third field; the nested name is written with the
            // platform's separator.
            Assert.Equal(new[] { "readme.txt:1:0:1", nested + ":1:0:1", "App.exe.parent:1:1:1" },
                File.ReadAllLines(Path.Combine("TempUpdate", "ExtractedFiles.txt")));
            // There are four entries. The folder entry moves done to 1 without a report, then
            // 2*100/4 = 50, 3*100/4 = 75 and 4*100/4 = 100.
            Assert.Equal(new[] { 50, 75, 100 }, progress);
        }
    }
}
