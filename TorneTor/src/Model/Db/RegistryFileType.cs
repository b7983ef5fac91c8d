using TorneTor.Model.Registry;

namespace TorneTor.Model.Db
{
    /// <summary>
    /// Registry.FileType codes used by DB updates, including the retired Abandoned and
    /// TemporaryFolder codes.
    /// </summary>
    public enum RegistryFileType
    {
        Folder = RegistryType.FOLDER,
        Conflict = RegistryType.CONFLICT,
        Abandoned = 8,
        TemporaryFolder = 10
    }
}
