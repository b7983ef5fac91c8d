/*
 * Chooses which desktop.ini template, if any, applies to a folder path, so root, tenant,
 * collection, cloud and lost-and-found folders get their own template. GetDesktopIniForPath
 * resolves the root path first without touching the registry. For any other path it loads the
 * registry entry and picks a template by type and status flags. The result is a full path under
 * Constants.DesktopIniDir. For collections the choice also depends on the UseCloudView setting,
 * read at call time.
 */
using System.IO;
using Ninject;
using TorneTor.Common.Config;
using TorneTor.Persistence.Registry;
using TorneTor.Model.Registry;
using TorneTor.Resource;
using TorneTor.Utils;
using TorneTor.VirtualFileSystem.FileSystem;

namespace TorneTor.FileSystem.Resources
{
    public class DesktopIniResource : IDesktopIniResource
    {
        /// <summary>
        /// File names only; GetDesktopIniPath joins them with Constants.DesktopIniDir.
        /// </summary>
        private const string DESKTOP_INI_ROOT = "desktop_root.ini";
        private const string DESKTOP_INI_TENANT = "desktop_tenant.ini";
        private const string DESKTOP_INI_COLLECTION_ARCHIVED = "desktop_collection_archived.ini";
        private const string DESKTOP_INI_COLLECTION_PRIVATE = "desktop_collection_private.ini";
        private const string DESKTOP_INI_COLLECTION_SHARED = "desktop_collection_shared.ini";
        private const string DESKTOP_INI_CLOUD_COLLECTION_ARCHIVED = "desktop_cloud_collection_archived.ini";
        private const string DESKTOP_INI_CLOUD_COLLECTION_PRIVATE = "desktop_cloud_collection_private.ini";
        private const string DESKTOP_INI_CLOUD_COLLECTION_SHARED = "desktop_cloud_collection_shared.ini";
        private const string DESKTOP_INI_CLOUD_FOLDER = "desktop_cloud_folder.ini";
        private const string DESKTOP_INI_LOST_FOUND_EMPTY = "desktop_lostfound_empty.ini";
        private const string DESKTOP_INI_LOST_FOUND_FULL = "desktop_lostfound_full.ini";

        private readonly RegistryPersistence registryPersistence;
        private readonly SettingsResource settingsResource;

        [Inject]
        public DesktopIniResource(RegistryPersistence registryPersistence, SettingsResource settingsResource)
        {
            this.registryPersistence = registryPersistence;
            this.settingsResource = settingsResource;
        }

        public string GetDesktopIniForPath(string path)
        {
            // The root is resolved before any registry lookup.
            if (DataPathUtils.IsRootDirectory(path))
            {
                return GetDesktopIniPath(DESKTOP_INI_ROOT);
            }

            RegistryEntry registryEntry = registryPersistence.LoadByFilePath(path);
            if (registryEntry != null)
            {
                if (registryEntry.FileType.IsTenant())
                {
                    return GetDesktopIniPath(DESKTOP_INI_TENANT);
                }

                if (registryEntry.FileType.IsCollection())
                {
                    // Own collections (RoleForCollectionSelf), and every collection while cloud
                    // view is off, use the regular templates. Other collections get the cloud
                    // variants when cloud view is on.
                    if (registryEntry.Status.HasFlag(RegistryStatus.RoleForCollectionSelf) || !settingsResource.UseCloudView)
                    {
                        // Archive is checked before External, so an archived shared collection
                        // gets the archived template. A collection with neither flag is treated as
                        // private.
                        if (registryEntry.Status.HasFlag(RegistryStatus.Archive))
                        {
                            return GetDesktopIniPath(DESKTOP_INI_COLLECTION_ARCHIVED);
                        }
                        else if (registryEntry.Status.HasFlag(RegistryStatus.External))
                        {
                            return GetDesktopIniPath(DESKTOP_INI_COLLECTION_SHARED);
                        }
                        return GetDesktopIniPath(DESKTOP_INI_COLLECTION_PRIVATE);
                    }
                    else
                    {
                        if (registryEntry.Status.HasFlag(RegistryStatus.Archive))
                        {
                            return GetDesktopIniPath(DESKTOP_INI_CLOUD_COLLECTION_ARCHIVED);
                        }
                        else if (registryEntry.Status.HasFlag(RegistryStatus.External))
                        {
                            return GetDesktopIniPath(DESKTOP_INI_CLOUD_COLLECTION_SHARED);
                        }
                        return GetDesktopIniPath(DESKTOP_INI_CLOUD_COLLECTION_PRIVATE);
                    }
                }
                else if (registryEntry.FileType == RegistryType.FOLDER)
                {
                    // A plain FOLDER gets a template only when DocumentCloud is set; otherwise it
                    // falls through to null.
                    if (registryEntry.Status.HasFlag(RegistryStatus.DocumentCloud))
                    {
                        return GetDesktopIniPath(DESKTOP_INI_CLOUD_FOLDER);
                    }
                }
                else if (registryEntry.FileType == RegistryType.LOST_FOUND)
                {
                    // The choice depends on whether the lost-and-found entry currently has
                    // children, so the result changes as items are added or removed.
                    if (registryPersistence.HasChildren(registryEntry.Id))
                    {
                        return GetDesktopIniPath(DESKTOP_INI_LOST_FOUND_FULL);
                    }
                    else
                    {
                        return GetDesktopIniPath(DESKTOP_INI_LOST_FOUND_EMPTY);
                    }
                }
            }

            // Null means no template: no registry entry, a type not handled above, or a folder
            // without a matching flag.
            return null;
        }

        private static string GetDesktopIniPath(string name)
        {
            return Path.Combine(Constants.DesktopIniDir, name);
        }
    }
}
