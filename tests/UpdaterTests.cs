/*
 * Runs the generated Updater.exe against a prepared TempUpdate folder and ExtractedFiles.txt, then
 * checks the files on disk and the lines in UpdateLog.log. The tests cover overwriting, backup
 * naming, skipping when overwrite is off, creating missing folders, renaming and starting the
 * parent, and removing TempUpdate. They also check that a path climbing out of the folder is
 * refused.
 */
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace AutoUpdateHelper.Tests
{
    public class UpdaterTests : InWorkingFolder
    {
        /// <summary>
        /// Builds Updater.exe with the library, as the popup does, runs it here with Mono and
        /// returns its log. Its Console.ReadKey meets a closed input.
        /// </summary>
        private static string RunHelper(params string[] extractedFiles)
        {
            File.WriteAllLines(Path.Combine("TempUpdate", "ExtractedFiles.txt"), extractedFiles);
            Assert.True(LiveCompiler.CompileUpdateHelper());
            // Standard input is redirected so it can be closed at once; the test fails if the
            // helper has not exited within 30 s.
            var start = new ProcessStartInfo("mono", "Updater.exe") { UseShellExecute = false, RedirectStandardInput = true };
            using (Process helper = Process.Start(start))
            {
                helper.StandardInput.Close();
                Assert.True(helper.WaitForExit(30000));
            }
            return File.ReadAllText("UpdateLog.log");
        }

        [Fact]
        public void InstallsTheListedFilesWithBackupsAndStartsTheParent()
        {
            File.WriteAllText("a.txt", "old");
            // The existing a.txt.bak is expected to stay untouched, and the new backup takes the
            // next name, a.txt_0.bak.
            File.WriteAllText("a.txt.bak", "first backup");
            File.WriteAllText("keep.txt", "mine");
            string nested = Path.Combine("Assets", "img", "b.png");
            Directory.CreateDirectory(Path.Combine("TempUpdate", "Assets", "img"));
            File.WriteAllText(Path.Combine("TempUpdate", "a.txt"), "new");
            // keep.txt is listed with overwrite 0, so the helper must leave mine in place and log
            // that the file already exists.
            File.WriteAllText(Path.Combine("TempUpdate", "keep.txt"), "theirs");
            File.WriteAllText(Path.Combine("TempUpdate", nested), "image");
            // The parent: a program that leaves a mark when it starts.
            var parameters = new CompilerParameters { GenerateExecutable = true, OutputAssembly = Path.Combine("TempUpdate", "App.exe") };
            Assert.Empty(CodeDomProvider.CreateProvider("CSharp").CompileAssemblyFromSource(parameters,
                "class App { static void Main() { System.IO.File.WriteAllText(\"started\", \"\"); } }").Errors);
            // The .parent suffix and the 1 in its third field mark it as the parent, which the
            // helper is expected to rename to App.exe and start.
            File.Move(Path.Combine("TempUpdate", "App.exe"), Path.Combine("TempUpdate", "App.exe.parent"));

            string log = RunHelper("a.txt:1:0:1", "keep.txt:0:0:1", nested + ":1:0:1", "App.exe.parent:1:1:1");

            Assert.Equal("new", File.ReadAllText("a.txt"));
            Assert.Equal("first backup", File.ReadAllText("a.txt.bak"));
            Assert.Equal("old", File.ReadAllText("a.txt_0.bak"));
            Assert.Contains("Backup Created: 'a.txt_0.bak'", log);
            Assert.Equal("mine", File.ReadAllText("keep.txt"));
            Assert.Contains("File Already Exists (Overwrite Disabled)", log);
            Assert.Equal("image", File.ReadAllText(nested));
            Assert.Contains("Creating Missing Folder... OK", log);
            Assert.Contains("Renaming Parent File... OK", log);
            Assert.False(Directory.Exists("TempUpdate"));
            Assert.Contains("Starting Parent File (App.exe)... OK", log);
            // The parent runs in its own process and may not have started yet, so the test waits
            // for its mark.
            WaitFor(() => File.Exists("started"));
        }

        [Fact]
        public void RefusesANameOutsideTheFolderAndKeepsTempUpdate()
        {
            Directory.CreateDirectory("TempUpdate");
            // The .. step climbs out of the working folder; the helper is expected to log the path
            // as invalid and leave TempUpdate in place.
            string outside = Path.Combine("..", "x");

            string log = RunHelper(outside + ":1:0:1");

            Assert.Contains("Invalid File Path: '" + outside + "'", log);
            Assert.True(Directory.Exists("TempUpdate"));
        }
    }
}
