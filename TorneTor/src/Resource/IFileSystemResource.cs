/*
 * Deletes a file for a registry entry; useLostFound is false when omitted.
 */
using TorneTor.Persistence.Registry;

namespace TorneTor.Resource
{
    public interface IFileSystemResource
    {
        void DeleteFile(RegistryEntry registryEntry, bool useLostFound = false);
    }
}
