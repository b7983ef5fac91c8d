/*
 * Builds the comma-separated list of folder field names a request asks the server for. Fixed
 * instances cover only the id or a default set. GetDefaultWith adds the names mapped from
 * FolderOptionalFields values, each name once, and ToString renders the list.
 */
using System.Collections.Generic;
using System.Linq;

namespace TorneTor.Rest.Clients.Folders
{
    /// <summary>
    /// The optional folder data a request asks for. Several spellings name the same field.
    /// </summary>
    public enum FolderOptionalFields
    {
        /// <summary>
        /// Collection and collection share COLLECTION's value, so GetFieldNames handles all three
        /// spellings through one case; Path and subfolders alias PATH and HasSubfolders the same
        /// way.
        /// </summary>
        COLLECTION,
        Collection = COLLECTION,
        collection = COLLECTION,
        PATH,
        Path = PATH,
        HasSubfolders,
        subfolders = HasSubfolders,
        SHARED,
        Users,
        PermittedUsers,
        ParentFolderId,
        /// <summary>
        /// What the cloud view shows: collection, parent, subfolders, sharing and link.
        /// </summary>
        CLOUD_VIEW
    }

    /// <summary>
    /// The folder fields a request asks for, sent as the comma-separated "fields" parameter.
    /// </summary>
    public class FolderFields
    {
        /// <summary>
        /// Declared before DEFAULT because static initializers run in textual order; placed after
        /// it, DEFAULT would be built from a null array.
        /// </summary>
        private static readonly string[] DEFAULT_FIELDS = { "id", "name", "parent", "collection", "shared", "link" };

        public static readonly FolderFields ID = new FolderFields(new[] { "id" });

        public static readonly FolderFields DEFAULT = new FolderFields(DEFAULT_FIELDS);

        private readonly IEnumerable<string> fields;

        private FolderFields(IEnumerable<string> fields)
        {
            this.fields = fields;
        }

        public static FolderFields GetDefaultWith(params FolderOptionalFields[] optionalFields)
        {
            // Distinct drops names already present: COLLECTION maps to "collection", which the
            // default set already has, so only PATH's "path" would be new. ToList builds the list
            // once instead of rerunning the query each time ToString enumerates it.
            return new FolderFields(DEFAULT_FIELDS.Concat(optionalFields.SelectMany(GetFieldNames)).Distinct().ToList());
        }

        private static IEnumerable<string> GetFieldNames(FolderOptionalFields field)
        {
            switch (field)
            {
                case FolderOptionalFields.COLLECTION:
                    return new[] { "collection" };
                case FolderOptionalFields.PATH:
                    return new[] { "path" };
                case FolderOptionalFields.HasSubfolders:
                    return new[] { "hasSubfolders" };
                case FolderOptionalFields.SHARED:
                    return new[] { "shared" };
                case FolderOptionalFields.Users:
                    return new[] { "users" };
                case FolderOptionalFields.PermittedUsers:
                    return new[] { "permittedUsers" };
                case FolderOptionalFields.ParentFolderId:
                    return new[] { "parent" };
                // CLOUD_VIEW, and any value without a case of its own, lands here.
                default:
                    return new[] { "collection", "parent", "hasSubfolders", "shared", "link" };
            }
        }

        public override string ToString()
        {
            return string.Join(",", fields);
        }
    }
}
