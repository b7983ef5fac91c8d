/*
 * Sets and clears a backend lock on a document through the REST client, then mirrors the change in
 * the entry's registry status and asks the Explorer integration to refresh the item's virtual
 * path. Entries without a BackendId return false before any call is made. Any exception from the
 * REST call or the later steps is caught and reported as false, and the registry update runs only
 * after the REST call has returned.
 */
using TorneTor.Common.Native;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Utils;
using Ninject;
using System;

namespace TorneTor.Resource
{
    public class LockResource
    {
        private readonly DocumentRestClient documentRestClient;
        private readonly RegistryPersistence registryPersistence;

        [Inject]
        public LockResource(DocumentRestClient documentRestClient, RegistryPersistence registryPersistence)
        {
            this.documentRestClient = documentRestClient;
            this.registryPersistence = registryPersistence;
        }

        public bool Lock(RegistryEntry entry)
        {
            if (entry.BackendId == null)
            {
                return false;
            }

            try
            {
                documentRestClient.AddLock(entry.UserId, entry.BackendId);
                // Moves the status from DOCUMENT_UNLOCKED to DOCUMENT_LOCKED, held by the entry's user.
                registryPersistence.UpdateStatus(entry.EntityId, RegistryStatus.DOCUMENT_UNLOCKED, RegistryStatus.DOCUMENT_LOCKED | RegistryStatus.DOCUMENT_LOCK_BY_YOU);
                NativeExplorerApiInteraction.UpdateItem(DataPathUtils.GetVFSPath(entry));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool Unlock(RegistryEntry entry)
        {
            if (entry.BackendId == null)
            {
                return false;
            }
            try
            {
                documentRestClient.RemoveLock(entry.UserId, entry.BackendId);
                // Reverse of the Lock transition: the combined DOCUMENT_LOCKED |
                // DOCUMENT_LOCK_BY_YOU value is given as the old status and replaced by
                // DOCUMENT_UNLOCKED.
                registryPersistence.UpdateStatus(entry.EntityId, RegistryStatus.DOCUMENT_LOCKED | RegistryStatus.DOCUMENT_LOCK_BY_YOU, RegistryStatus.DOCUMENT_UNLOCKED);
                NativeExplorerApiInteraction.UpdateItem(DataPathUtils.GetVFSPath(entry));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
