/*
 * Builds the update helper at run time: a complete console program, held as C# source text, is
 * compiled by the CodeDOM C# provider into Updater.exe, and the bool result tells the caller
 * whether compilation reported no problems. Once started, the compiled program reads
 * TempUpdate\ExtractedFiles.txt and moves each listed file from TempUpdate into the working
 * directory, backing up replaced files when asked. It then deletes TempUpdate, launches the file
 * flagged as parent, opens UpdateLog.log and removes its own executable. Each failure path shown
 * here ends in a warning box that points the user at TempUpdate, followed by a false return.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Windows.Forms;

namespace AutoUpdateHelper
{
    /// <summary>
    /// Holds only static code and no fields, so each call compiles the same source afresh.
    /// </summary>
    class LiveCompiler
    {
        /// <summary>
        /// Returns true only when compilation reports nothing in its error collection. Nothing here
        /// launches Updater.exe or touches TempUpdate; this method only writes the executable.
        /// </summary>
        internal static bool CompileUpdateHelper()
        {
            // The source is compiled exactly as written, so any edit must stay valid C# at two
            // levels. In this literal, \" is a quote, \\ a backslash and \r\n a line break; in the
            // produced program, verbatim strings such as @"TempUpdate\" depend on that doubled
            // escaping. The program uses only relative paths, so it must be started with
            // TempUpdate and the files being replaced under its working directory. Each manifest
            // line has the form name:overwrite:parent:backup, with 1 meaning yes, for example
            // Assets\ball.png:1:0:1.
            string exeCode =
                "using System;\r\n" +
                "using System.Linq;\r\n" +
                "using System.Diagnostics;\r\n" +
                "using System.IO;\r\n" +
                "using System.Reflection;\r\n" +
                "using System.Security.Cryptography;\r\n" +
                "\r\n" +
                "namespace AutoUpdateHelper\r\n" +
                "{\r\n" +
                "    class Updater\r\n" +
                "    {\r\n" +
                "        static void Main(string[] args)\r\n" +
                "        {\r\n" +
                "            if (File.Exists(\"UpdateLog.log\"))\r\n" +
                "                try\r\n" +
                "                {\r\n" +
                "                    File.Delete(\"UpdateLog.log\");\r\n" +
                "                }\r\n" +
                "                catch { }\r\n" +
                "            LogWriteLine(@\"/------------------ Update Helper Started ------------------\\\", false);\r\n" +
                "            System.Threading.Thread.Sleep(3000);\r\n" +
                "            try\r\n" +
                "            {\r\n" +
                "                string parentFile = AnalyzeExtractedFiles();\r\n" +
                "                if (parentFile == null)\r\n" +
                "                    throw new Exception(\"Parent File Not Found\");\r\n" +
                "\r\n" +
                "                LogWriteLine(\"Deleting TempUpdate Folder...\");\r\n" +
                "                Directory.Delete(@\"TempUpdate\", true);\r\n" +
                "                LogWrite(\"OK\");\r\n" +
                "\r\n" +
                "                LogWriteLine(String.Format(\"Starting Parent File ({0})...\", parentFile));\r\n" +
                "                Process.Start(parentFile);\r\n" +
                "                LogWrite(\"OK\");\r\n" +
                "            }\r\n" +
                "            catch (Exception ex)\r\n" +
                "            {\r\n" +
                "                LogWriteLine(ex.Message);\r\n" +
                "                Console.ReadKey();\r\n" +
                "            }\r\n" +
                "            LogWriteLine(@\"/------------------ Update Helper Finished ------------------\\\", false);\r\n" +
                "            Process.Start(\"UpdateLog.log\");\r\n" +
                "            Process.Start(\"cmd.exe\", \"/C ping 1.1.1.1 -n 1 -w 500 > Nul & del \\\"\" + Assembly.GetExecutingAssembly().Location + \"\\\"\"); //deletes this file after 1 sec\r\n" +
                "        }\r\n" +
                "\r\n" +
                "        static string AnalyzeExtractedFiles()\r\n" +
                "        {\r\n" +
                "            string parentFile = null;\r\n" +
                "            File.ReadAllLines(Path.Combine(\"TempUpdate\", \"ExtractedFiles.txt\")).ToList().ForEach(line =>\r\n" +
                "                {\r\n" +
                "                    string[] values = line.Split(':');\r\n" +
                "                    string fName = values[0];\r\n" +
                "                    bool isForceOverwrite = values[1] == \"1\";\r\n" +
                "                    bool isParentFile = values[2] == \"1\";\r\n" +
                "                    bool isCreateBackup = values[3] == \"1\";\r\n" +
                "\r\n" +
                "                    LogWriteLine(String.Format(\"Installing File: '{0}', Parent: {1}, Overwrite: {2}, Backup: {3}\", fName, isParentFile ? \"Y\" : \"N\", isForceOverwrite ? \"Y\" : \"N\", isCreateBackup ? \"Y\" : \"N\"));\r\n" +
                "\r\n" +
                "                    InstallFile(fName, isForceOverwrite, isParentFile, isCreateBackup);\r\n" +
                "                    if (values[2] == \"1\" )\r\n" +
                "                        parentFile = values[0].Substring(0, values[0].Length - \".parent\".Length);\r\n" +
                "                });\r\n" +
                "            return parentFile;\r\n" +
                "        }\r\n" +
                "\r\n" +
                "        static void InstallFile(string name, bool overwrite, bool parentFile, bool backup)\r\n" +
                "        {\r\n" +
                "            LogWriteLine(String.Format(\"Source File: '{0}'\", @\"TempUpdate\\\" + name));\r\n" +
                "\r\n" +
                "            CheckDestination(name);\r\n" +
                "\r\n" +
                "            if (parentFile)\r\n" +
                "            {\r\n" +
                "                LogWriteLine(\"Renaming Parent File...\");\r\n" +
                "\r\n" +
                "                string oldName = name;\r\n" +
                "                name = name.Substring(0, name.Length - \".parent\".Length);\r\n" +
                "                File.Move(Path.Combine(\"TempUpdate\", oldName), Path.Combine(\"TempUpdate\", name));\r\n" +
                "\r\n" +
                "                LogWrite(\"OK\");\r\n" +
                "            }\r\n" +
                "\r\n" +
                "            if (File.Exists(name))\r\n" +
                "            {\r\n" +
                "                if (!overwrite)\r\n" +
                "                {\r\n" +
                "                    LogWriteLine(\"File Already Exists (Overwrite Disabled)\");\r\n" +
                "                    return;\r\n" +
                "                }\r\n" +
                "\r\n" +
                "                if (backup && !FilesMatch(name))\r\n" +
                "                {\r\n" +
                "                    LogWriteLine(\"Creating Backup...\");\r\n" +
                "\r\n" +
                "                    string shortFileName = String.Format(\"{0}.bak\", name);\r\n" +
                "                    FileInfo fInfo = new FileInfo(shortFileName);\r\n" +
                "                    int bakCount = 0;\r\n" +
                "                    \r\n" +
                "                    while (fInfo.Exists)\r\n" +
                "                    {\r\n" +
                "                        shortFileName = String.Format(\"{0}_{1}.bak\", name, bakCount);\r\n" +
                "                        fInfo = new FileInfo(shortFileName);\r\n" +
                "                        bakCount++;\r\n" +
                "                    }\r\n" +
                "                    File.Copy(name, fInfo.FullName);\r\n" +
                "\r\n" +
                "                    LogWriteLine(String.Format(\"Backup Created: '{0}'\", shortFileName));\r\n" +
                "                }\r\n" +
                "\r\n" +
                "                LogWriteLine(\"Deleting Original File...\");\r\n" +
                "                File.Delete(name);\r\n" +
                "                LogWrite(\"OK\");\r\n" +
                "            }\r\n" +
                "            if (name.Contains(Path.DirectorySeparatorChar))\r\n" +
                "            {\r\n" +
                "                string folderName = name.Remove(name.LastIndexOf(Path.DirectorySeparatorChar));\r\n" +
                "                DirectoryInfo dInfo = new DirectoryInfo(folderName);\r\n" +
                "                if (!dInfo.Exists)\r\n" +
                "                {\r\n" +
                "                    LogWriteLine(\"Creating Missing Folder...\");\r\n" +
                "                    dInfo.Create();\r\n" +
                "                    LogWrite(\"OK\");\r\n" +
                "                }\r\n" +
                "            }\r\n" +
                "\r\n" +
                "            LogWriteLine(\"Installing New File...\");\r\n" +
                "            File.Move(Path.Combine(\"TempUpdate\", name), name);\r\n" +
                "            LogWrite(\"OK\");\r\n" +
                "        }\r\n" +
                "\r\n" +
                "        static void CheckDestination(string name)\r\n" +
                "        {\r\n" +
                "            string baseDir = Path.GetFullPath(\".\").TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;\r\n" +
                "            if (!Path.GetFullPath(name).StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))\r\n" +
                "                throw new Exception(String.Format(\"Invalid File Path: '{0}'\", name));\r\n" +
                "        }\r\n" +
                "\r\n" +
                "        static bool FilesMatch(string fName)\r\n" +
                "        {\r\n" +
                "            LogWriteLine(\"Checking Files Identicality...\");\r\n" +
                "            bool res = false;\r\n" +
                "            byte[] oldHash = MD5.Create().ComputeHash(File.ReadAllBytes(fName));\r\n" +
                "            byte[] newHash = MD5.Create().ComputeHash(File.ReadAllBytes(Path.Combine(\"TempUpdate\", fName)));\r\n" +
                "            if (oldHash.Length == newHash.Length)\r\n" +
                "            {\r\n" +
                "                res = true;\r\n" +
                "                for (int i = 0; i < oldHash.Length; i++)\r\n" +
                "                    if (oldHash[i] != newHash[i])\r\n" +
                "                    {\r\n" +
                "                        res = false;\r\n" +
                "                        break;\r\n" +
                "                    }\r\n" +
                "            }\r\n" +
                "            LogWrite(res ? \"Identical\" : \"Dissimilar\");\r\n" +
                "            return res;\r\n" +
                "        }\r\n" +
                "\r\n" +
                "        static void LogWriteLine(string text, bool writeTime = true)\r\n" +
                "        {\r\n" +
                "            string _text = writeTime ? String.Format(\"{0} | {1}\", DateTime.Now.ToString(\"HH:mm:ss\"), text) : text;\r\n" +
                "            _text = \"\\r\\n\" + _text;\r\n" +
                "            using (StreamWriter sWriter = new StreamWriter(\"UpdateLog.log\", true))\r\n" +
                "                sWriter.Write(_text);\r\n" +
                "            Console.Write(_text);\r\n" +
                "        }\r\n" +
                "\r\n" +
                "        static void LogWrite(string text)\r\n" +
                "        {\r\n" +
                "            text = \" \" + text;\r\n" +
                "            using (StreamWriter sWriter = new StreamWriter(\"UpdateLog.log\", true))\r\n" +
                "                sWriter.Write(text);\r\n" +
                "            Console.Write(text);\r\n" +
                "        }\r\n" +
                "    }\r\n" +
                "}\r\n" +
                "\r\n" +
                "\r\n";

            // Without a registered C# provider nothing can be compiled, so the user is told to
            // take the files from TempUpdate by hand.
            if (CodeDomProvider.IsDefinedLanguage("CSharp"))
            {
                CodeDomProvider codeProvider = CodeDomProvider.CreateProvider("CSharp");

                // A relative path, so Updater.exe is written to the current working directory. The
                // compiled program later deletes itself from wherever it runs, using its own
                // assembly location.
                string exePath = "Updater.exe";
                CompilerParameters compileParams = new CompilerParameters();
                // Produces a console executable with Main as its entry point rather than a
                // library; the program's Console.ReadKey after an error relies on having a console
                // window.
                compileParams.GenerateExecutable = true;
                compileParams.OutputAssembly = exePath;
                // System.dll supplies Process for the embedded program; mscorlib types such as
                // File, MD5 and StreamWriter need no entry here.
                compileParams.ReferencedAssemblies.Add("System.dll");
                compileParams.ReferencedAssemblies.Add("System.Xml.Linq.dll");
                compileParams.ReferencedAssemblies.Add("System.Data.dll");
                // System.Core.dll supplies the LINQ ToList extension that the embedded
                // AnalyzeExtractedFiles calls on the array of manifest lines; without it the using
                // System.Linq directive would not compile.
                compileParams.ReferencedAssemblies.Add("System.Core.dll");
                compileParams.ReferencedAssemblies.Add("System.Data.DataSetExtensions.dll");

                // The try covers only compilation; the provider check and parameter setup above
                // run outside it.
                try
                {
                    // The array holds a single compilation unit. The call reports problems through
                    // compile.Errors instead of throwing, and writes the output to OutputAssembly.
                    CompilerResults compile = codeProvider.CompileAssemblyFromSource(compileParams, new[] { exeCode });
                    // The collection lists warnings as well as errors, so any reported entry, a
                    // warning included, makes this method return false.
                    if (compile.Errors.Count > 0)
                    {
                        string msg = string.Empty;
                        foreach (CompilerError error in compile.Errors)
                        {
                            // Each entry's ErrorText, the bare message without file or position,
                            // goes on its own line; two errors A and B give "\nA\nB" ahead of the
                            // TempUpdate hint.
                            msg += "\n" + error.ErrorText;
                        }
                        // The box is modal, so the return below happens only after the user
                        // dismisses it.
                        MessageBox.Show(msg + "\n\nYou can get the new Application files in \"TempUpdate\"", "UpdateHelper Compilation Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);

                        return false;
                    }
                    else
                    {
                        // True means the compiler reported nothing at all for the source.
                        return true;
                    }
                }
                catch (Exception e)
                {
                    // Any exception from the compile call is reported the same way as compile
                    // errors, with the exception message in place of the error list.
                    MessageBox.Show(e.Message + "\n\nYou can get the new Application files in \"TempUpdate\"", "UpdateHelper Exception", MessageBoxButtons.OK, MessageBoxIcon.Warning);

                    // False here, after compile errors, and when no provider exists, so the caller
                    // gets a single failure signal for all three cases.
                    return false;
                }
            }
            else
            {
                // Reached when no C# provider is registered; the message gives no detail beyond
                // the TempUpdate hint.
                MessageBox.Show("Critical Error\n\nYou can get the new Application files in \"TempUpdate\"", "UpdateHelper", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }
    }
}
