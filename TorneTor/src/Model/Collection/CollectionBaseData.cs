namespace TorneTor.Model.Collection
{
    /// <summary>
    /// Collection data shared by the backend's collections and the offline copies.
    /// </summary>
    public interface CollectionBaseData
    {
        string Id { get; }

        string Name { get; }

        bool Shared { get; }

        bool HasFolders { get; }
    }
}
