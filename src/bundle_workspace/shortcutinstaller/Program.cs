/*
 * Replaces the Start Menu shortcut for a launcher in the all-users Start Menu. Main reads a bundle
 * id, a variant code and a registry key path from the command line and stores the last two in
 * static fields that both shortcut methods read. Unless a fourth argument is given, old shortcuts
 * are deleted first, then after a five-second pause a new one is created. Each removed or created
 * shortcut is also passed to an external localizer executable, run as a hidden child process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using appupdatercommon.utilities;

namespace shortcutinstaller
{
    static class Program
    {
        /// <summary>
        /// Shell folder id for the all-users Start Menu; both callers pass fCreate false, so a
        /// missing folder makes the call fail instead of creating it.
        /// </summary>
        private const int CSIDL_COMMON_STARTMENU = 0x0016; //  All Users\Start Menu
        private const int MAX_PATH = 260;

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern bool SHGetSpecialFolderPath(IntPtr hwndOwner,
           [Out] StringBuilder lpszPath, int nFolder, bool fCreate);

        /// <summary>
        /// Set only in Main, before either shortcut method runs; both methods open this key under
        /// the local machine hive.
        /// </summary>
        private static string RegistryPath;
        private static string variant;

        static void Main(string[] args)
        {
            // Expects args[0] bundle id, args[1] variant, args[2] registry path; any fourth
            // argument, whatever its value, skips deletion and keeps old shortcuts.
            if (args.Length > 2)
            {
                variant = args[1];
                // Collapses each doubled backslash into one, so a key path passed with escaped
                // separators becomes a plain registry path.
                RegistryPath = args[2].Replace(@"\\", "\\");
                    
                if (args.Length < 4)
                {
                    DeleteOldShortcuts();
                }

                Thread.Sleep(new TimeSpan(0, 0, 0, 5));

                InstallNewShortcuts(args[0]);
            }
            else
            {
                Console.WriteLine("Usage:");
                Console.WriteLine("\tshortcutinstaller.exe bdid.rev variant registrypath [dummy-argument-to-keep-old-shortcuts]");
            }
        }

        /// <summary>
        /// Removes old shortcuts, either from the registry-named Start Menu subfolder or, without
        /// one, from the variant's default folder tree.
        /// </summary>
        private static void DeleteOldShortcuts()
        {
            StringBuilder startMenuPath = new StringBuilder(MAX_PATH);
            bool result = SHGetSpecialFolderPath(IntPtr.Zero, startMenuPath,
              CSIDL_COMMON_STARTMENU, false);

            if (result == false)
            {
                Console.WriteLine("DeleteOldShortcuts failed to get Start Menu path.");
                return;
            }

            var smPath = startMenuPath.ToString();

            var reader = RegistryReader.Open(Registry.Hive.LocalMachine, RegistryPath);
            // If the key cannot be opened the reader is null, so the subfolder is null and the
            // default-folder branch runs.
            var subfolderName = reader?.Read<string>("StartMenuFolder", null);

            string directoryToFind;
            if (string.IsNullOrEmpty(subfolderName))
            {
                // Variant "aa" selects one vendor folder name; any other variant selects the
                // other.
                var rootFolder = Path.Combine(smPath, @"Programs\" + (variant == "aa" ? "Cyberel" : "Northwind"));
                if (!Directory.Exists(rootFolder))
                {
                    return;
                }

                // Deletes every immediate subdirectory except two names compared in lower case;
                // ReadOnly is cleared on the top directory only before the recursive delete.
                var foundDirs = new DirectoryInfo(rootFolder).GetDirectories();
                foreach (var dir in foundDirs)
                {
                    if (dir.Name.ToLowerInvariant() == "alienautopsy" ||
                        dir.Name.ToLowerInvariant() == "supportassist")
                    {
                        continue;
                    }

                    dir.Attributes = dir.Attributes & ~FileAttributes.ReadOnly;
                    Directory.Delete(dir.FullName, true);
                }

                // The kept support subfolder is then scanned below, so its shortcuts are removed
                // but the folder itself stays.
                directoryToFind = Path.Combine(rootFolder, @"SupportAssist");
            }
            else
            {
                // With a registry-named subfolder no directories are deleted; only its shortcut
                // files are removed.
                directoryToFind = smPath + @"\Programs\" + subfolderName;
            }

            if (Directory.Exists(directoryToFind))
            {
                var di = new DirectoryInfo(directoryToFind);
                // Searches all nested folders; localization is removed before the file is deleted
                // because the localizer addresses the shortcut by its path.
                foreach (var fi in di.GetFiles("*", SearchOption.AllDirectories))
                {
                    var ext = Path.GetExtension(fi.FullName);
                    if (String.IsNullOrEmpty(ext)) continue;
                    if (ext.Equals(".lnk") == true || ext.Equals(".LNK") == true)
                    {
                        RemoveShortcutLocalization(fi.FullName);
                        fi.Delete();
                    }
                }
            }
        }

        /// <summary>
        /// Creates the launcher shortcut and registers its localized display name and tooltip,
        /// using the bundle id to locate the resource file.
        /// </summary>
        private static void InstallNewShortcuts(string bdid)
        {
            var objShell = new IWshRuntimeLibrary.WshShellClass();
            StringBuilder startMenuPath = new StringBuilder(MAX_PATH);
            bool result = SHGetSpecialFolderPath(IntPtr.Zero, startMenuPath,
              CSIDL_COMMON_STARTMENU, false);

            if (result == false)
            {
                Console.WriteLine("InstallNewShortcuts failed to get Start Menu path.");
                return;
            }

            var smPath = startMenuPath.ToString();

            var reader = RegistryReader.Open(Registry.Hive.LocalMachine, RegistryPath);
            var subfolderName = reader?.Read<string>("StartMenuFolder", null);
            var shortcutFileName = reader?.Read<string>("StartMenuShortcut", null);
            // If either registry value is missing, both are reset together so the default folder
            // and default file name stay paired.
            if (string.IsNullOrEmpty(subfolderName) || string.IsNullOrEmpty(shortcutFileName))
            {
                subfolderName = (variant == "aa" ? "Cyberel" : "Northwind") + @"\SupportAssist";
                shortcutFileName = "SupportAssist";
            }

            // For example, subfolder "V\S" and name "S" give "<Start Menu>\Programs\V\S\S.lnk".
            var shortcutPath = smPath + @"\" + @"Programs\" + subfolderName + @"\" + shortcutFileName + ".lnk";

            // The folder must already exist; saving a shortcut does not create missing
            // directories.
            if (Directory.Exists(smPath + @"\" + @"Programs\" + subfolderName) == true)
            {
                // Looks for the launcher beside this executable first, then under the ProgRoot
                // registry value, which is joined without a separator and so must end with one.
                var fullExePath = Application.StartupPath + "\\pcdlauncher.exe";
                if (!File.Exists(fullExePath))
                {
                    var progRoot = reader?.Read<string>("ProgRoot", null);
                    fullExePath = progRoot + "pcdlauncher.exe";
                }

                if (!File.Exists(fullExePath))
                {
                    // short circuit if launcher doesn't exist on disk
                    return;
                }

                // Uses the Windows Script Host COM shell; the shortcut file is written only when
                // Save is called.
                IWshRuntimeLibrary.IWshShortcut sc = (IWshRuntimeLibrary.IWshShortcut)
                    objShell.CreateShortcut(shortcutPath);

                sc.TargetPath = fullExePath;
                sc.Description = "Run " + shortcutFileName;
                // The icon is always taken from this program's directory, even when the launcher
                // was found under ProgRoot.
                sc.IconLocation = Application.StartupPath + "\\northwind_support_center.ico";
                sc.Arguments = "-lloc " + variant;
                sc.Save();

                // Resource ids depend on the variant: "aa" uses 107 and 108, others 101 and 102,
                // for display name and tooltip.
                LocalizeShortcut(shortcutPath, variant == "aa" ? "107" : "101", variant == "aa" ? "108" : "102", bdid);
            }
            else
            {
                Console.WriteLine("Needed directory for shortcuts does not exist at: " + smPath + @"\" + @"Programs\" + subfolderName);
            }
        }

        private static void RemoveShortcutLocalization(string path)
        {
            var exe = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
                      "\\PelviMex for Windows\\startmenu\\" + "startmenu-localizer.exe";
            var cmd = "remove --path \"" + path + "\"";
            var ret = ExecuteProcess(exe, cmd);
            Console.WriteLine("Result: " + ret);
        }

        /// <summary>
        /// Builds an install command pointing the localizer at "&lt;bdid&gt;.bundle.dll.mui" in the
        /// shared application data folder.
        /// </summary>
        private static void LocalizeShortcut(string path, string resid, string tresid, string bdid)
        {
            var exe = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
                      "\\PelviMex for Windows\\startmenu\\" + "startmenu-localizer.exe";
            var cmd = "install" + " --path \"" + path + "\"" + " --mui-dll-path \"" +
                      Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
                      "\\PelviMex for Windows\\startmenu\\" + bdid + ".bundle.dll.mui" + "\"" +
                      " --display-name \"" + resid + "\"" + " --tooltip \"" + tresid + "\"";
            var ret = ExecuteProcess(exe, cmd);
            Console.WriteLine("Result: " + ret);
        }

        /// <summary>
        /// Runs the executable hidden and echoes its standard output; returns the exit code, or -1
        /// if no process starts or anything throws.
        /// </summary>
        private static int ExecuteProcess(string exe, string command)
        {
            try
            {
                // The executable path is quoted so spaces survive; UseShellExecute must be false
                // for stream redirection.
                ProcessStartInfo startInfo = new ProcessStartInfo("\"" + exe + "\"", command);
                startInfo.RedirectStandardOutput = true;
                startInfo.RedirectStandardError = true;
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;

                var workingDir = Path.GetDirectoryName(exe);
                if (!string.IsNullOrEmpty(workingDir))
                {
                    startInfo.WorkingDirectory = workingDir;
                }

                Console.WriteLine("Starting process: " + exe + " with command: " + command);
                var newProcess = Process.Start(startInfo);
                if (newProcess == null)
                {
                    Console.WriteLine("Process start returned null object");
                    return -1;
                }

                // Standard error is drained asynchronously with no handler attached, so its text
                // is discarded but a full error pipe cannot stall the child while standard output
                // is read.
                newProcess.BeginErrorReadLine();

                while (!newProcess.StandardOutput.EndOfStream)
                {
                    string line = newProcess.StandardOutput.ReadLine();
                    Console.WriteLine(line);
                }

                // Reached after standard output ends; waiting ensures ExitCode is available.
                newProcess.WaitForExit();

                return newProcess.ExitCode;
            }
            catch (Exception e)
            {
                Console.WriteLine("Executing " + exe + " with command " + command + "threw an exception:" + e);
            }

            return -1;
        }
    }
}
