using System.Collections.Generic;
using TorneTor.Model.Folder;
using TorneTor.Rest.Model;

namespace TorneTor.Rest.Clients.Folders
{
    public class Folder : IFolderBaseData
    {
        public string Id { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Id of the folder's collection, null for a folder outside every collection.
        /// </summary>
        public string Collection { get; set; }

        /// <summary>
        /// Id of the parent folder, "none" at the top level.
        /// </summary>
        public string Parent { get; set; }

        public string Link { get; set; }

        public bool Shared { get; set; }

        public bool? HasSubfolders { get; set; }

        /// <summary>
        /// Ids of the ancestors, topmost first, without the folder itself.
        /// </summary>
        public List<string> Path { get; set; }

        public List<string> Users { get; set; }

        public List<string> PermittedUsers { get; set; }

        public bool IsRootFolder()
        {
            return Parent == "none";
        }
    }

    public class FoldersResponse
    {
        public List<Folder> Folders { get; set; } = new List<Folder>();
    }

    public class FolderCreationResponse : IdResponse
    {
    }

    public class FolderEraseResponse : EraseResponse
    {
    }
}
