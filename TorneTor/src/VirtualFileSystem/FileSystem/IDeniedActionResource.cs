/*
 * Takes a refused action and yields the NtStatus to return.
 */
using DokanNet;

namespace TorneTor.VirtualFileSystem.FileSystem
{
    public interface IDeniedActionResource
    {
        NtStatus DeniedActionPerformed(DeniedAction deniedAction);
    }
}
