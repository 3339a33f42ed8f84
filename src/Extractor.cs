using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;

namespace AutoUpdateHelper
{
    /// <summary>
    /// Unpacks the downloaded archive into TempUpdate and lists its files for the helper in
    /// TempUpdate\ExtractedFiles.txt, one "name:overwrite:parent:backup" line each.
    /// </summary>
    static class Extractor
    {
        internal static void ExtractUpdateFile(BackgroundWorker bWorker)
        {
            var lines = new List<string>();
            using (ZipArchive archive = ZipFile.OpenRead(Downloader.UpdateFile))
            {
                int done = 0;
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    done++;
                    // Folder entries have no name of their own. Their files create them.
                    if (entry.Name.Length == 0)
                    {
                        continue;
                    }
                    string name = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                    string path = Path.Combine("TempUpdate", name);
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    entry.ExtractToFile(path, true);
                    // Overwrite and backup are always on: the popup warns that customized files
                    // are overwritten, and the helper backs up only a file that differs.
                    lines.Add(string.Format("{0}:1:{1}:1", name, name.EndsWith(".parent") ? "1" : "0"));
                    bWorker.ReportProgress(done * 100 / archive.Entries.Count, name);
                }
            }
            File.WriteAllLines(Path.Combine("TempUpdate", "ExtractedFiles.txt"), lines);
        }
    }
}
