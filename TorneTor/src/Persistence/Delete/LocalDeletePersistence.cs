/*
 * Stores LocalDeletion records, lists them up to a limit, and removes them by entity id.
 */
using TorneTor.Persistence.Registry;
using System.Collections.Generic;

namespace TorneTor.Persistence.Delete
{
    public interface LocalDeletePersistence
    {
        IEnumerable<LocalDeletion> GetLocalDeletions(int limit);
        void Store(LocalDeletion deletion);
        void Delete(string entityId);
    }
}
