// Stand-in for the Windows Script Host object model (COM type library IWshRuntimeLibrary): the shortcut's members.
namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string TargetPath { get; set; }
        string Description { get; set; }
        string IconLocation { get; set; }
        string Arguments { get; set; }
        void Save();
    }
}
