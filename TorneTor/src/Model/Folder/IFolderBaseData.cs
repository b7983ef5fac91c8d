namespace TorneTor.Model.Folder
{
    /// <summary>
    /// Folder data shared by the backend's folders and the offline copies.
    /// </summary>
    public interface IFolderBaseData
    {
        string Id { get; }

        string Name { get; }

        bool Shared { get; }

        /// <summary>
        /// Id of the collection the folder belongs to.
        /// </summary>
        string Collection { get; }

        bool? HasSubfolders { get; }
    }
}
