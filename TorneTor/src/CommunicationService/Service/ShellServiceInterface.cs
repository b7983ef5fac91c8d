/*
 * Defines the WCF contract, via System.ServiceModel, that the running client exposes; each
 * OperationContract method can be called remotely. The command methods take a set of selected
 * paths. Each Is query takes one file path and returns one overlay state as a bool, so a caller
 * needs one round trip per state it asks about.
 */
using System.Collections.Generic;
using System.ServiceModel;
using TorneTor.CommunicationService.Model;

namespace TorneTor.CommunicationService.Service
{
    /// <summary>
    /// The calls the Explorer extension and a second app instance make on the running client:
    /// overlay states, context menu actions and windows to open.
    /// </summary>
    [ServiceContract]
    public interface ShellServiceInterface
    {
        [OperationContract]
        void OpenSettingsWindow();

        [OperationContract]
        void OpenSearchWindow(IEnumerable<string> paths);

        [OperationContract]
        void UnsyncCollectionInteractively(IEnumerable<string> paths);

        [OperationContract]
        void UnsyncFolderInteractively(IEnumerable<string> paths);

        /// <summary>
        /// Takes the whole selection, and the returned list holds the actions the caller can offer
        /// for that selection.
        /// </summary>
        [OperationContract]
        IEnumerable<ContextMenuAction> GetAvailableContextMenuActions(IEnumerable<string> paths);

        /// <summary>
        /// The action comes in as a plain int rather than a ContextMenuAction, together with the
        /// same kind of path list.
        /// </summary>
        [OperationContract]
        void PerformContextMenuAction(int type, IEnumerable<string> paths);

        [OperationContract]
        void OpenWebApp(IEnumerable<string> paths);

        [OperationContract]
        void OpenLinkDialog(IEnumerable<string> paths);

        [OperationContract]
        void RevertChanges(IEnumerable<string> paths);

        [OperationContract]
        void InteractivelyDeleteLocallyAndOnServer(IEnumerable<string> paths);

        [OperationContract]
        void TryUpSyncFolder(IEnumerable<string> paths);

        [OperationContract]
        void ConfirmUploadChanges(IEnumerable<string> paths);

        /// <summary>
        /// Takes a single selected path rather than a list, and returns the name as a string.
        /// </summary>
        [OperationContract]
        string GetOriginalFileName(string selectedItemPath);

        [OperationContract]
        bool IsPendingChange(string filepath);

        [OperationContract]
        bool IsPendingConflict(string filepath);

        [OperationContract]
        bool IsSyncedUpToDate(string filepath);

        [OperationContract]
        bool IsSyncing(string filepath);

        [OperationContract]
        bool IsError(string filepath);

        [OperationContract]
        bool IsLockedOwned(string filepath);

        [OperationContract]
        bool IsLockedNotOwned(string filepath);

        [OperationContract]
        bool IsInProcess(string filepath);

        [OperationContract]
        bool IsLocallyAvailable(string filepath);

        /// <summary>
        /// These two take a tenant id rather than a path.
        /// </summary>
        [OperationContract]
        void SetTenantSynced(string tenantId);

        [OperationContract]
        void SetTenantUnsynced(string tenantId);
    }
}
