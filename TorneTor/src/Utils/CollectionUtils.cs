using TorneTor.Rest.Clients.Collections;

namespace TorneTor.Utils
{
    public static class CollectionUtils
    {
        /// <summary>
        /// Intelligent collections are never synced; audit collections are skipped only when they
        /// also need an opt-in.
        /// </summary>
        public static bool CanBeSynced(this Collection collection)
        {
            // Normal collections and audit ungrouped collections that require opt in should not show up as documents.
            return !collection.IsIntelligent && (!collection.Auditing || !collection.NeedToOptIn);
        }
    }
}
