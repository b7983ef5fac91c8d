using TorneTor.Rest.Exceptions;

namespace TorneTor.Rest.Clients.Folders
{
    /// <summary>
    /// 404 for the folder whose subfolders were asked for, or in which a folder was to be created.
    /// </summary>
    public class FolderParentNotFoundException : NotFoundException
    {
        public FolderParentNotFoundException(string message) : base(message)
        {
        }
    }
}
