// Stand-in for the Windows Script Host object model (COM type library IWshRuntimeLibrary):
// CreateShortcut gives a shortcut whose Save() writes a Shell Link (.lnk) file in the MS-SHLLINK format.
using System;
using System.IO;
using System.Text;

namespace IWshRuntimeLibrary
{
    public class WshShellClass
    {
        public object CreateShortcut(string PathLink)
        {
            // Takes any path, whereas WSH rejects one not ending in .lnk or .url.
            return new WshShortcut(PathLink);
        }
    }

    class WshShortcut : IWshShortcut
    {
        private readonly string fullName;

        public WshShortcut(string fullName)
        {
            this.fullName = fullName;
        }

        public string TargetPath { get; set; }
        public string Description { get; set; }
        public string IconLocation { get; set; }
        public string Arguments { get; set; }

        public void Save()
        {
            var basePath = Encoding.Default.GetBytes(TargetPath + "\0");
            using (var w = new BinaryWriter(File.Create(fullName)))
            {
                // ShellLinkHeader: HasLinkInfo, HasName, HasArguments, HasIconLocation, IsUnicode; SW_SHOWNORMAL
                w.Write(0x4C);
                w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
                w.Write(0xE6);
                w.Write(new byte[36]);
                w.Write(1);
                w.Write(new byte[12]);

                // LinkInfo: a VolumeID of a fixed drive with an empty label, LocalBasePath, empty CommonPathSuffix
                w.Write(0x2E + basePath.Length);
                w.Write(0x1C);
                w.Write(1);
                w.Write(0x1C);
                w.Write(0x2D);
                w.Write(0);
                w.Write(0x2D + basePath.Length);
                w.Write(0x11);
                w.Write(3);
                w.Write(0);
                w.Write(0x10);
                w.Write((byte)0);
                w.Write(basePath);
                w.Write((byte)0);

                // StringData, then the TerminalBlock
                foreach (var s in new[] { Description, Arguments, IconLocation })
                {
                    // Unset strings throw here; WSH treats them as empty.
                    w.Write((short)s.Length);
                    w.Write(Encoding.Unicode.GetBytes(s));
                }
                w.Write(0);
            }
        }
    }
}
