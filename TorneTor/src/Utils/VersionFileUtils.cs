using TorneTor.Persistence.Registry;
using System.IO;

namespace TorneTor.Utils
{
    public static class VersionFileUtils
    {
        /// <summary>
        /// Moves the version file of a document next to the document after the document moved, so
        /// it keeps the document's parent and collection; the version file keeps its name unless
        /// that name is taken there.
        /// </summary>
        public static void MoveVersionEntry(RegistryPersistence registryPersistence, RegistryEntry documentEntry, RegistryEntry versionEntry)
        {
            var oldPath = versionEntry.FilePath;
            versionEntry.ParentId = documentEntry.ParentId;
            versionEntry.CollectionId = documentEntry.CollectionId;
            versionEntry.SetFileNameAndPath(Path.GetDirectoryName(documentEntry.FilePath), versionEntry.FileName);
            registryPersistence.UpdateWithUniqueName(versionEntry);
            ExplorerUtils.NotifyFileMoved(oldPath, versionEntry.FilePath);
        }
    }
}
