/*
 * Gives every collection in CollectionSync its own Registry entry of file type "COLLECTION". That
 * entry becomes the parent of the collection's top-level entries. Each collection gets a new Uuid,
 * is inserted, and then rows of that collection with a NULL ParentId are pointed at the new id.
 * All inserted rows share one LastModified value taken before the loop.
 */
using TorneTor.Utils;
using Dapper;
using System;
using System.Data.Common;
using System.Data.SQLite;

namespace TorneTor.Persistence.Db.Update.Scripts
{
    [DbUpdateVersion(2)]
    public class V2AddRegistryEntryForCollection : DbUpdate
    {
        private const string COLLECTION = "COLLECTION";
        public override void Run()
        {
            // Dapper fills CollectionData by matching the selected column names to its property
            // names.
            var collections = Connection.Query<CollectionData>("SELECT Id, Name, Path, UserId FROM CollectionSync");
            var now = DateTime.Now;
            foreach (var collection in collections)
            {
                UpdateRegistry(now, collection);
            }
        }

        private void UpdateRegistry(DateTime now, CollectionData collection)
        {
            var registryId = Uuid.GenerateNew();
            // The insert runs before the parent update. The update skips FileType "COLLECTION", so
            // the new row, whose ParentId is NULL, does not become its own parent.
            InsertCollectionRegistryEntry(now, collection, registryId);
            UpdateParentOfCollectionRootEntries(collection, registryId);
        }

        private void UpdateParentOfCollectionRootEntries(CollectionData collection, string registryId)
        {
            using (var command = new SQLiteCommand("UPDATE Registry SET ParentId = @PARENT_ID WHERE ParentId IS NULL AND CollectionId = @COLLECTION_ID AND FileType <> @FILETYPE", Connection))
            {
                command.Parameters.AddWithValue("@PARENT_ID", registryId);
                command.Parameters.AddWithValue("@COLLECTION_ID", collection.Id);
                command.Parameters.AddWithValue("@FILETYPE", COLLECTION);
                command.ExecuteNonQuery();
            }
        }

        private void InsertCollectionRegistryEntry(DateTime now, CollectionData collection, string registryId)
        {
            // The collection id is written to CollectionId, FileId and BackendId alike, and the
            // numeric state columns all start at 0.
            using (var command = new SQLiteCommand("INSERT INTO Registry (Id, Filename, Filepath, CollectionId, FileId, BackendId, UserId, LastModified, FileType, ChangeType, SyncConfirmed, RunningState, IconOverlayStatus, Version) VALUES (@ID, @FILENAME, @FILEPATH, @COLLECTION_ID, @COLLECTION_ID, @COLLECTION_ID, @USER_ID, @LAST_MODIFIED, @FILETYPE, 0, 0, 0, 0, 0)", Connection))
            {
                command.Parameters.AddWithValue("@ID", registryId);
                command.Parameters.AddWithValue("@FILENAME", collection.Name);
                command.Parameters.AddWithValue("@FILEPATH", collection.Path);
                command.Parameters.AddWithValue("@COLLECTION_ID", collection.Id);
                command.Parameters.AddWithValue("@USER_ID", collection.UserId);
                command.Parameters.AddWithValue("@LAST_MODIFIED", now);
                command.Parameters.AddWithValue("@FILETYPE", COLLECTION);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Row shape for the CollectionSync query; each property must keep the name of a selected
        /// column for Dapper to fill it.
        /// </summary>
        private class CollectionData
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string Path { get; set; }
            public string UserId { get; set; }
        }
    }
}
