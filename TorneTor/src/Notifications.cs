/*
 * Declares delegate shapes for UI dialogs, user and folder-error notices and file-transfer events,
 * and gives Notifications one static field per hook. The UI side assigns these fields and the rest
 * of the program invokes them, so the two sides meet only through this shared static state. Every
 * field is null until something is assigned to it.
 */
using System;
using System.Collections.Generic;
using TorneTor.Model.Registry;
using TorneTor.Model.Transfer;
using TorneTor.Persistence.Registry;


namespace TorneTor
{
    /// <summary>
    /// If several subscribers are combined into this delegate, invoking it returns only the last
    /// one's bool; the same holds for every value-returning delegate here.
    /// </summary>
    public delegate bool UserNoticationHandler(string notificationHeader, string notificationContent);

    public delegate void ShowNotification();

    public delegate void FolderErrorHandler(RegistryStatus errorCode, string fileName, string filePath);

    public delegate void ShowSearch(RegistryEntry entry);

    /// <summary>
    /// Returns a pair of strings; the two lists go to whichever handler is assigned.
    /// </summary>
    public delegate Tuple<string, string> ShowFolderBrowserDialog(string documentId, List<string> restrictedCollections, List<string> restrictedFolders);

    public delegate void ShowNotificationWindow(string title, string message);

    public delegate void ShowBalloonTip(string message);

    public delegate bool ShowQuestionWindow(string title, string message, string description);

    public delegate void ShowLinkDialog(string userId, string documentId, string documentName, string filepath);

    public delegate bool ShowPermanentDeleteConfirmation(IEnumerable<string> paths);

    /// <summary>
    /// The nullable bool lets the handler give a third answer besides true and false, alongside a
    /// string.
    /// </summary>
    public delegate Tuple<bool?, string> ShowReportErrorDialog(string summary, string report);

    public delegate void ShowDialogForPath(string filePath);

    public delegate bool ShowBoolDialogForPath(string filePath);
    
    public delegate bool ShowUnsyncQuestionWindow(string name);

    public delegate void NewFileTransferHandler(string entityId, string fileName, IEnumerable<string> filePaths, string userId, FileTransferDirection direction);

    public delegate void UpdatedFileTransferHandler(string entityId, FileTransferDirection direction, FileTransferStatus status);

    // provides global notification points for the main control layer
    public static class Notifications
    {
        #region User notifications

        /// <summary>
        /// Invoking an unassigned field throws NullReferenceException, so call sites need a null
        /// check or the ?. operator. Assigning with = replaces any earlier handler, while += adds
        /// one.
        /// </summary>
        public static UserNoticationHandler OnUserNotification;

        #endregion

        #region Folder Errors

        public static FolderErrorHandler OnFolderErrorHandler;
        #endregion //Folder Errors

        #region UI Elements

        public static ShowNotification ShowLoginWindow;

        public static ShowNotification ShowSettingsWindow;

        public static ShowSearch ShowSearchWindow;

        public static ShowNotificationWindow ShowNotificationWindow;

        public static ShowQuestionWindow ShowQuestionWindow;

        public static ShowDialogForPath ShowSyncNewCollectionWindow;

        public static ShowUnsyncQuestionWindow ShowUnsyncCollectionQuestionDialog;

        public static ShowUnsyncQuestionWindow ShowUnsyncFolderQuestionDialog;

        public static ShowFolderBrowserDialog ShowFolderBrowser;

        public static ShowBalloonTip ShowInfoBalloonTip;

        public static ShowBalloonTip ShowErrorBalloonTip;

        public static ShowNotification DeleteElementInfo;

        public static ShowLinkDialog ShowDocumentLinkDialogAsync;

        public static ShowLinkDialog ShowCollectionLinkDialogAsync;

        public static ShowLinkDialog ShowFolderLinkDialogAsync;

        public static ShowPermanentDeleteConfirmation PermanentDeleteConfirmation;

        public static ShowReportErrorDialog ReportError;

        public static ShowBoolDialogForPath ShowRetryDeletionDialog;

        public static ShowBoolDialogForPath ShowMountingRetryDialog;

        public static ShowDialogForPath ShowOutOfDiskspaceDialog;

        #endregion //UI Elements

        #region File transfer notifications

        /// <summary>
        /// Carries the entity id, file name, paths, user and direction of a new transfer; the
        /// update hook below carries only entity id, direction and status.
        /// </summary>
        public static NewFileTransferHandler OnNewFileTransfer;

        public static UpdatedFileTransferHandler OnUpdatedFileTransfer;

        #endregion

        #region Invalig Key Notification
        /// <summary>
        /// A plain Action, so it takes no arguments and returns nothing.
        /// </summary>
        public static Action ShowInvalidKeyDialog;
        #endregion
    }
}
