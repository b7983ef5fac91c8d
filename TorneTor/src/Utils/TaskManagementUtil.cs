using TorneTor.Model.Registry;
using TorneTor.Persistence.FileTransfer;
using TorneTor.Persistence.Registry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace TorneTor.Utils
{
    /// <summary>
    /// Lets a running transfer be cancelled through the registry entries it works on. A transfer
    /// opens a cancellation context for its registry ids and direction and disposes it when done;
    /// cancelling a folder or collection reaches every transfer below it.
    /// </summary>
    public static class TaskManagementUtil
    {
        private static readonly object contextsLock = new object();
        private static readonly List<SyncCancellationContext> contexts = new List<SyncCancellationContext>();

        public static SyncCancellationContext CreateCancellationContext(IEnumerable<string> registryIds, FileTransferDirection direction)
        {
            var context = new SyncCancellationContext(registryIds, direction);
            lock (contextsLock)
            {
                contexts.Add(context);
            }
            return context;
        }

        /// <summary>
        /// Cancels the transfers of the entry, and of everything below it when it is a directory,
        /// in both directions. True when a running transfer was cancelled.
        /// </summary>
        public static bool CancelRegistryId(RegistryPersistence registryPersistence, string id)
        {
            return Cancel(registryPersistence, id, null);
        }

        public static bool CancelRegistryId(RegistryPersistence registryPersistence, string id, FileTransferDirection direction)
        {
            return Cancel(registryPersistence, id, direction);
        }

        public static bool CancelCollectionId(RegistryPersistence registryPersistence, string collectionId)
        {
            var collectionEntry = registryPersistence.LoadCollectionById(collectionId);
            return collectionEntry != null && Cancel(registryPersistence, collectionEntry.Id, null);
        }

        private static bool Cancel(RegistryPersistence registryPersistence, string id, FileTransferDirection? direction)
        {
            var ids = new HashSet<string> { id };
            var entry = registryPersistence.LoadById(id);
            if (entry != null && entry.FileType.IsDirectoryRepresentation())
            {
                ids.UnionWith(registryPersistence.GetAllChildEntries(entry.FilePath).Select(e => e.Id));
            }

            var cancelled = false;
            lock (contextsLock)
            {
                foreach (var context in contexts.Where(c => (direction == null || c.Direction == direction) && c.RegistryIds.Overlaps(ids)))
                {
                    context.Cancel();
                    cancelled = true;
                }
            }
            return cancelled;
        }

        public class SyncCancellationContext : IDisposable
        {
            private readonly CancellationTokenSource tokenSource = new CancellationTokenSource();

            internal SyncCancellationContext(IEnumerable<string> registryIds, FileTransferDirection direction)
            {
                RegistryIds = new HashSet<string>(registryIds);
                Direction = direction;
            }

            internal HashSet<string> RegistryIds { get; }

            internal FileTransferDirection Direction { get; }

            public CancellationToken Token => tokenSource.Token;

            internal void Cancel()
            {
                tokenSource.Cancel();
            }

            public void Dispose()
            {
                lock (contextsLock)
                {
                    contexts.Remove(this);
                }
                tokenSource.Dispose();
            }
        }
    }
}
