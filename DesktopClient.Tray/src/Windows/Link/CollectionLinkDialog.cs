/*
 * Link dialog for a collection. It stores the collection id and shows a folder icon. Lookup,
 * creation and deletion of the external link go to the collection calls on linkResource, using the
 * stored userId. Download limits are not offered.
 */
using System.Drawing;
using TorneTor.Localization;
using TorneTor.Resource;
using TorneTor.Rest.Clients.Link;
using DesktopClient.Tray.Windows.Tray;
using DesktopClient.Tray.Utils;

namespace DesktopClient.Tray.Windows.Link
{
    internal class CollectionLinkDialog : LinkDialog
    {
        private readonly string collectionId;

        /// <summary>
        /// Collections cannot take a download limit; only the document variant returns true.
        /// </summary>
        protected override bool CanLimitDownloads
        {
            get { return false; }
        }

        public CollectionLinkDialog(TrayIcon trayIcon, LinkResource linkResource, string userId, string collectionId, string name, string filepath)
            : base(trayIcon, linkResource, userId, name, filepath)
        {
            this.collectionId = collectionId;
            // The base constructor has already run, so InitLinkData comes after collectionId is
            // assigned, and any override it reaches reads a set id.
            InitLinkData();
        }

        protected override string GetNoExternalLinkText()
        {
            return Messages.NoExternalLinkForCollection;
        }

        protected override TorneTor.Rest.Clients.Link.Link CreateExternalLink(LinkAccessControl linkAccessControl)
        {
            return linkResource.CreateCollectionLink(userId, collectionId, linkAccessControl);
        }

        protected override TorneTor.Rest.Clients.Link.Link GetExternalLink()
        {
            return linkResource.GetLinkForCollection(userId, collectionId);
        }

        protected override void DeleteLink(string id)
        {
            // Unlike the document variant, deletion also passes the collection id, after the link
            // id.
            linkResource.DeleteCollectionLink(userId, id, collectionId);
        }

        protected override Icon GetIcon(string filepath)
        {
            return ImageUtils.GetFolderIcon(filepath);
        }
    }
}
