/*
 * Link dialog for a single document. It keeps the document id, shows a file icon and the
 * document-specific no-link message, and sends lookup, creation and deletion of the external link
 * to the document calls on linkResource for userId. Among these dialogs, only this one allows
 * download limits.
 */
using System.Drawing;
using TorneTor.Localization;
using TorneTor.Resource;
using TorneTor.Rest.Clients.Link;
using DesktopClient.Tray.Windows.Tray;
using DesktopClient.Tray.Utils;

namespace DesktopClient.Tray.Windows.Link
{
    internal class DocumentLinkDialog : LinkDialog
    {
        private readonly string documentId;

        protected override bool CanLimitDownloads
        {
            get { return true; }
        }

        public DocumentLinkDialog(TrayIcon trayIcon, LinkResource linkResource, string userId, string documentId, string name, string filepath)
            : base(trayIcon, linkResource, userId, name, filepath)
        {
            this.documentId = documentId;
            // InitLinkData runs only after documentId is stored, because the base constructor ran
            // before this body.
            InitLinkData();
        }

        protected override string GetNoExternalLinkText()
        {
            return Messages.NoExternalLinkForDocument;
        }

        protected override TorneTor.Rest.Clients.Link.Link CreateExternalLink(LinkAccessControl linkAccessControl)
        {
            return linkResource.CreateDocumentLink(userId, documentId, linkAccessControl);
        }

        protected override TorneTor.Rest.Clients.Link.Link GetExternalLink()
        {
            return linkResource.GetLinkForDocument(userId, documentId);
        }

        protected override void DeleteLink(string id)
        {
            // A document link is removed with just the user and link id; no document id is passed.
            linkResource.DeleteDocumentLink(userId, id);
        }

        protected override Icon GetIcon(string filepath)
        {
            // The icon is chosen from the local file path.
            return ImageUtils.GetFileIcon(filepath);
        }
    }
}
