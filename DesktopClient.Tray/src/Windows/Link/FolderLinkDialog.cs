/*
 * Link dialog for a folder, built like the collection variant. It has a folder id, a folder icon
 * and the folder no-link message, and it uses the folder create, get and delete calls on
 * linkResource for userId. Download limits are switched off.
 */
using System.Drawing;
using TorneTor.Localization;
using TorneTor.Resource;
using TorneTor.Rest.Clients.Link;
using DesktopClient.Tray.Windows.Tray;
using DesktopClient.Tray.Utils;

namespace DesktopClient.Tray.Windows.Link
{
    internal class FolderLinkDialog : LinkDialog
    {
        private readonly string folderId;

        protected override bool CanLimitDownloads
        {
            get { return false; }
        }

        public FolderLinkDialog(TrayIcon trayIcon, LinkResource linkResource, string userId, string folderId, string name, string filepath)
            : base(trayIcon, linkResource, userId, name, filepath)
        {
            this.folderId = folderId;
            // InitLinkData follows the assignment so that overrides used while initialising see
            // folderId set.
            InitLinkData();
        }

        protected override string GetNoExternalLinkText()
        {
            return Messages.NoExternalLinkForFolder;
        }

        protected override TorneTor.Rest.Clients.Link.Link CreateExternalLink(LinkAccessControl linkAccessControl)
        {
            return linkResource.CreateFolderLink(userId, folderId, linkAccessControl);
        }

        protected override TorneTor.Rest.Clients.Link.Link GetExternalLink()
        {
            return linkResource.GetLinkForFolder(userId, folderId);
        }

        protected override void DeleteLink(string id)
        {
            // The link id comes before the folder id in this call.
            linkResource.DeleteFolderLink(userId, id, folderId);
        }

        protected override Icon GetIcon(string filepath)
        {
            return ImageUtils.GetFolderIcon(filepath);
        }
    }
}
