/*
 * End-to-end tests that start shortcutinstaller.exe under mono, with ProgramData and
 * MONO_REGISTRY_PATH pointed into a per-test temp directory, then check its standard output and
 * the files it leaves. Each test builds Start Menu folders, files and a registry key with Folders,
 * Files and Registry, calls Run, and asserts on which .lnk files were deleted or written. Shortcut
 * bytes are searched as Latin-1 text, so both a narrow path and a UTF-16 string can be found with
 * Contains.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace shortcutinstaller.tests
{
    // Starts the built shortcutinstaller.exe with mono, on a fresh ProgramData and Mono registry store per test.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Maps the test output directory onto the program's build output, e.g.
        /// .../tests/shortcutinstaller.tests/bin/Debug/net10.0/ becomes
        /// .../src/bundle_workspace/shortcutinstaller/bin/Debug/net48/; it relies on those segments
        /// appearing with forward slashes.
        /// </summary>
        private static readonly string Exe = Path.Combine(AppContext.BaseDirectory
            .Replace("tests/shortcutinstaller.tests", "src/bundle_workspace/shortcutinstaller")
            .Replace("net10.0", "net48"), "shortcutinstaller.exe");

        // Where the removal job looks (Path.Combine) and where the install job writes (joined with backslashes).
        private const string Old = @"Start Menu/Programs\Northwind/SupportAssist";
        /// <summary>
        /// On Unix a backslash is an ordinary filename character, so Old and New name different
        /// directory trees even though they read alike.
        /// </summary>
        private const string New = @"Start Menu\Programs\Northwind\SupportAssist";
        private const string Key = @"SOFTWARE\Northwind\SupportAssist";

        /// <summary>
        /// xUnit creates a new instance for every test, so each test gets its own directory.
        /// </summary>
        private readonly string root = Directory.CreateTempSubdirectory().FullName;

        public ProgramTests()
        {
            // The empty launcher's path becomes the shortcut target that the tests look for.
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(root, "prog")).FullName, "pcdlauncher.exe"), "");
        }

        public void Dispose() => Directory.Delete(root, true);

        // A path under <ProgramData>/Microsoft/Windows, where the all-users Start Menu is.
        private string At(string path) => Path.Combine(root, "Microsoft/Windows", path);

        private void Folders(params string[] paths) => Array.ForEach(paths, p => Directory.CreateDirectory(At(p)));

        /// <summary>
        /// File.WriteAllText does not create directories, so each parent must come from Folders
        /// first.
        /// </summary>
        private void Files(params string[] paths) => Array.ForEach(paths, p => File.WriteAllText(At(p), ""));

        // HKLM\<key> in Mono's store, its ProgRoot pointing at this test's pcdlauncher.exe.
        private void Registry(string key, params (string Name, string Value)[] values)
        {
            // The key is lowercased and split on backslashes, e.g. SOFTWARE\Cyberel\Care becomes
            // registry/LocalMachine/software/cyberel/care.
            var dir = Directory.CreateDirectory(Path.Combine(root, "registry/LocalMachine", key.ToLowerInvariant().Replace('\\', '/')));
            // ProgRoot is always added, ending in a slash, so root + "/prog/pcdlauncher.exe" is
            // the expected target; names and values are inserted unescaped and must be plain text.
            File.WriteAllText(Path.Combine(dir.FullName, "values.xml"), "<values>" + string.Concat(
                values.Append<(string Name, string Value)>(("ProgRoot", root + "/prog/")).Select(v => $"<value name=\"{v.Name}\" type=\"string\">{v.Value}</value>")) + "</values>");
        }

        private string Run(params string[] args)
        {
            var start = new ProcessStartInfo("mono") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Exe);
            Array.ForEach(args, start.ArgumentList.Add);
            start.Environment["ProgramData"] = root;
            start.Environment["MONO_REGISTRY_PATH"] = Path.Combine(root, "registry");
            using var process = Process.Start(start)!;
            // Output is read to the end before waiting, so the child cannot block on a full pipe.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // Every run, including the usage case, must exit with 0.
            Assert.Equal(0, process.ExitCode);
            return output;
        }

        /// <summary>
        /// Latin-1 maps each byte to one char, so binary content can be searched with string
        /// Contains.
        /// </summary>
        private static string Lnk(string path) => Encoding.Latin1.GetString(File.ReadAllBytes(path));

        /// <summary>
        /// Turns text into its UTF-16 bytes in the same one-char-per-byte form, e.g. "-l" becomes
        /// '-', '\0', 'l', '\0'.
        /// </summary>
        private static string Utf16(string text) => Encoding.Latin1.GetString(Encoding.Unicode.GetBytes(text));

        [Fact]
        public void FewerThanThreeArgumentsPrintUsage()
        {
            // With only two arguments the program prints usage, ending in "\n".
            Assert.Equal("Usage:\n\tshortcutinstaller.exe bdid.rev variant registrypath [dummy-argument-to-keep-old-shortcuts]\n",
                Run("1234.5", "nw"));
        }

        [Fact]
        public void DefaultsRemoveOldShortcutsAndInstallTheNewOne()
        {
            Registry(Key);
            // The assertions below expect OldTool to be deleted and alienAUTOPSY kept.
            Folders(@"Start Menu/Programs\Northwind/OldTool", @"Start Menu/Programs\Northwind/alienAUTOPSY", Old + "/sub", New);
            // Both .lnk files go regardless of case or depth; keep.txt stays.
            Files(Old + "/a.lnk", Old + "/sub/b.LNK", Old + "/keep.txt");

            var output = Run("1234.5", "nw", Key);

            Assert.False(Directory.Exists(At(@"Start Menu/Programs\Northwind/OldTool")));
            Assert.True(Directory.Exists(At(@"Start Menu/Programs\Northwind/alienAUTOPSY")));
            Assert.False(File.Exists(At(Old + "/a.lnk")));
            Assert.False(File.Exists(At(Old + "/sub/b.LNK")));
            Assert.True(File.Exists(At(Old + "/keep.txt")));
            Assert.Contains("remove --path \"" + At(Old + "/a.lnk") + "\"", output);
            var lnk = Lnk(At(New + @"\SupportAssist.lnk"));
            // The target is stored as a narrow, null-terminated path.
            Assert.Contains(root + "/prog/pcdlauncher.exe\0", lnk);
            Assert.Contains(Utf16("-lloc nw"), lnk);
            Assert.Contains("install --path \"" + At(New + @"\SupportAssist.lnk") + "\"", output);
            // The resource file is named after the first argument, 1234.5.
            Assert.Contains("\\1234.5.bundle.dll.mui\" --display-name \"101\" --tooltip \"102\"", output);
        }

        [Fact]
        public void RegistryNamesFolderAndShortcut()
        {
            // These values replace the default folder and shortcut names.
            Registry(@"SOFTWARE\Cyberel\Care", ("StartMenuFolder", "Cyberel Tools"), ("StartMenuShortcut", "Cyberel Care"));
            Folders(@"Start Menu\Programs\Cyberel Tools/sub", @"Start Menu/Programs\Cyberel/OldTool");
            Files(@"Start Menu\Programs\Cyberel Tools/sub/old.lnk");

            var output = Run("77.1", "aa", @"SOFTWARE\Cyberel\Care");

            Assert.False(File.Exists(At(@"Start Menu\Programs\Cyberel Tools/sub/old.lnk")));
            // Unlike Northwind's OldTool in the previous test, this one survives.
            Assert.True(Directory.Exists(At(@"Start Menu/Programs\Cyberel/OldTool")));
            Assert.Contains(Utf16("Run Cyberel Care"), Lnk(At(@"Start Menu\Programs\Cyberel Tools\Cyberel Care.lnk")));
            Assert.Contains("\\77.1.bundle.dll.mui\" --display-name \"107\" --tooltip \"108\"", output);
        }

        [Fact]
        public void FourthArgumentKeepsOldShortcuts()
        {
            Registry(Key);
            Folders(Old, New);
            Files(Old + "/a.lnk");

            // Any fourth argument at all keeps the old shortcuts.
            Run("1234.5", "nw", Key, "keep");

            Assert.True(File.Exists(At(Old + "/a.lnk")));
            Assert.True(File.Exists(At(New + @"\SupportAssist.lnk")));
        }

        [Fact]
        public void MissingFolderOrLauncherWritesNoShortcut()
        {
            Registry(Key);
            // The New folder does not exist yet, so this run only reports it.
            Assert.Contains("Needed directory for shortcuts does not exist at: " + At(New),
                Run("1234.5", "nw", Key, "keep"));
            Assert.False(File.Exists(At(New + @"\SupportAssist.lnk")));

            Folders(New);
            // The folder now exists, but with no registry key no shortcut is installed.
            var output = Run("1234.5", "nw", @"SOFTWARE\Northwind\NoSuchKey", "keep");
            Assert.DoesNotContain("install --path", output);
            Assert.False(File.Exists(At(New + @"\SupportAssist.lnk")));
        }
    }
}
