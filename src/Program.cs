/*
 * Runs as the update helper console program: after a three-second wait it installs every file
 * listed in TempUpdate\ExtractedFiles.txt into the working directory, deletes TempUpdate, starts
 * the updated parent executable and finally removes its own exe. Main drives
 * AnalyzeExtractedFiles, which parses each manifest line in file order and hands it to
 * InstallFile. InstallFile guards the path with CheckDestination and uses FilesMatch to decide on
 * a backup. Every step logs through LogWriteLine and LogWrite to UpdateLog.log and the console,
 * and an exception stops the remaining lines, is logged, and waits for a key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace AutoUpdateHelper
{
    class Updater
    {
        static void Main(string[] args)
        {
            // A failure to delete the old log is ignored, and this run's entries are then appended
            // to it.
            if (File.Exists("UpdateLog.log"))
                try
                {
                    File.Delete("UpdateLog.log");
                }
                catch { }

            LogWriteLine("/------------------ Update Helper Started ------------------\\", false);

            System.Threading.Thread.Sleep(3000);

            try
            {
                //Analyzing & installing files
                string parentFile = AnalyzeExtractedFiles();

                //throws exception if returned null
                if (parentFile == null)
                    throw new Exception("Parent File Not Found");

                LogWriteLine("Deleting TempUpdate Folder...");
                Directory.Delete("TempUpdate", true);
                LogWrite("OK");

                //Starts Parent File
                LogWriteLine(String.Format("Starting Parent File ({0})...", parentFile));
                System.Diagnostics.Process.Start(parentFile);
                LogWrite("OK");
            }
            catch (Exception e)
            {
                LogWriteLine(e.Message);
                Console.ReadKey();
            }

            LogWriteLine("/------------------ Update Helper Finished ------------------\\", false);

            System.Diagnostics.Process.Start("UpdateLog.log");
            // Ping sends one echo with a 500 ms timeout; it serves only as a pause that lets this
            // process exit before del removes its executable, which Windows keeps locked while it
            // runs.
            System.Diagnostics.Process.Start("cmd.exe", "/C ping 1.1.1.1 -n 1 -w 500 > Nul & del \"" + System.Reflection.Assembly.GetExecutingAssembly().Location + "\""); //deletes this file after 1 sec
        }

        static string AnalyzeExtractedFiles()
        {
            string parentFile = null;

            File.ReadAllLines(Path.Combine("TempUpdate", "ExtractedFiles.txt")).ToList().ForEach(line =>
                {
                    // Fields are name, overwrite, parent and backup. A name containing ':' shifts
                    // them, and a line with fewer than four fields throws
                    // IndexOutOfRangeException.
                    string[] values = line.Split(':'); //0:1:1:0
                    string fName = values[0];
                    bool isForceOverwrite = values[1] == "1";
                    bool isParentFile = values[2] == "1";
                    bool isCreateBackup = values[3] == "1";

                    LogWriteLine(String.Format("Installing File: '{0}', Parent: {1}, Overwrite: {2}, Backup: {3}",
                        fName,
                        isParentFile ? "Y" : "N",
                        isForceOverwrite ? "Y" : "N",
                        isCreateBackup ? "Y" : "N"));

                    InstallFile(fName, isForceOverwrite, isParentFile, isCreateBackup);

                    // The last seven characters, the length of .parent, are cut off whatever they
                    // are, so MyApp.exe.parent gives MyApp.exe. With several parent lines the last
                    // one wins; with none, null is returned and Main throws.
                    if (values[2] == "1")
                        parentFile = values[0].Substring(0, values[0].Length - ".parent".Length);
                });

            return parentFile;
        }

        static void InstallFile(string name, bool overwrite, bool parentFile, bool backup)
        {
            LogWriteLine(String.Format("Source File: '{0}'", "TempUpdate\\" + name));

            // Runs on the manifest name before any file is touched, so an entry resolving outside
            // the working directory throws before the rename, backup or delete.
            CheckDestination(name);

            if (parentFile)
            {
                LogWriteLine("Renaming Parent File...");

                string oldName = name;
                name = name.Substring(0, name.Length - ".parent".Length);
                File.Move(Path.Combine("TempUpdate", oldName), Path.Combine("TempUpdate", name));

                LogWrite("OK");
            }

            if (File.Exists(name))
            {
                if (!overwrite)
                {
                    LogWriteLine("File Already Exists (Overwrite Disabled)");
                    return;
                }

                // FilesMatch runs only when a backup is requested; identical files get no backup
                // but are still deleted and replaced.
                if (backup && !FilesMatch(name))
                {
                    LogWriteLine("Creating Backup...");

                    string shortFileName = String.Format("{0}.bak", name);
                    FileInfo fInfo = new FileInfo(shortFileName);
                    int bakCount = 0;
                    
                    while (fInfo.Exists) //.bak, _0.bak, _1.bak, ....
                    {
                        shortFileName = String.Format("{0}_{1}.bak", name, bakCount);
                        fInfo = new FileInfo(shortFileName);
                        bakCount++;
                    }
                    File.Copy(name, fInfo.FullName);

                    LogWriteLine(String.Format("Backup Created: '{0}'", shortFileName));
                }

                LogWriteLine("Deleting Original File...");
                File.Delete(name);
                LogWrite("OK");
            }
            if (name.Contains(Path.DirectorySeparatorChar))
            {
                string folderName = name.Remove(name.LastIndexOf(Path.DirectorySeparatorChar));
                DirectoryInfo dInfo = new DirectoryInfo(folderName); //MyApp\Assets\ball.png => 'MyApp\Assets'
                if (!dInfo.Exists)
                {
                    LogWriteLine("Creating Missing Folder...");
                    dInfo.Create();
                    LogWrite("OK");
                }
            }

            LogWriteLine("Installing New File...");
            File.Move(Path.Combine("TempUpdate", name), name);
            LogWrite("OK");
        }

        static void CheckDestination(string name)
        {
            // With working directory C:\App, baseDir is C:\App\. Then ..\x.dll resolves to
            // C:\x.dll and throws, and the trailing separator stops C:\AppOld\x.dll from passing
            // as a prefix match; case is ignored.
            string baseDir = Path.GetFullPath(".").TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!Path.GetFullPath(name).StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                throw new Exception(String.Format("Invalid File Path: '{0}'", name));
        }

        /// <summary>
        /// Compares files in Updater directory with TempUpdate's new files MD5 hashes
        /// </summary>
        static bool FilesMatch(string fName)
        {
            LogWriteLine("Checking Files Identicality...");
            bool res = false;
            byte[] oldHash = MD5.Create().ComputeHash(File.ReadAllBytes(fName));
            byte[] newHash = MD5.Create().ComputeHash(File.ReadAllBytes(Path.Combine("TempUpdate", fName)));
            if (oldHash.Length == newHash.Length)
            {
                res = true;
                for (int i = 0; i < oldHash.Length; i++)
                {
                    if (oldHash[i] != newHash[i])
                    {
                        res = false;
                        break;
                    }
                }
            }
            LogWrite(res ? "Identical" : "Dissimilar");
            return res;
        }

        static void LogWriteLine(string text, bool writeTime = true)
        {
            string _text = writeTime ? String.Format("{0} | {1}", DateTime.Now.ToString("HH:mm:ss"), text) : text;
            // The leading line break starts each entry on a new line, so a following LogWrite
            // appends its status to it, as in "hh:mm:ss | Deleting Original File... OK".
            _text = "\r\n" + _text;
            using (StreamWriter sWriter = new StreamWriter("UpdateLog.log", true))
                sWriter.Write(_text);
            Console.Write(_text);
        }

        static void LogWrite(string text)
        {
            text = " " + text;
            using (StreamWriter sWriter = new StreamWriter("UpdateLog.log", true))
                sWriter.Write(text);
            Console.Write(text);
        }
    }
}
