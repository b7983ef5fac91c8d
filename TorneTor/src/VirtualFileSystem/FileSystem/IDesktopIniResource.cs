/*
 * Maps a directory path to its desktop.ini path; callers treat null as none.
 */
namespace TorneTor.VirtualFileSystem.FileSystem
{
    public interface IDesktopIniResource
    {
        string GetDesktopIniForPath(string path);
    }
}
