/*
 * Routes folder creation and document downloads to DownloadFolderService and
 * DownloadDocumentService without adding logic or state of its own. Each method passes its
 * arguments straight through, sometimes in a different order.
 */
using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;
using TorneTor.Rest.Clients.Documents.Metadata;
using TorneTor.Rest.Clients.Folders;
using Ninject;

namespace TorneTor.Service.Download
{
    public class DownloadService
    {

        private readonly DownloadDocumentService downloadDocumentService;
        private readonly DownloadFolderService downloadFolderService;

        /// <summary>
        /// Marks this constructor for Ninject, which supplies both services.
        /// </summary>
        [Inject]
        public DownloadService(DownloadDocumentService downloadDocumentService, DownloadFolderService downloadFolderService)
        {
            this.downloadDocumentService = downloadDocumentService;
            this.downloadFolderService = downloadFolderService;
        }

        public RegistryEntry CreateOrConnectFolder(Folder folder, string parentId)
        {
            return downloadFolderService.CreateOrConnectFolder(folder, parentId);
        }

        /// <summary>
        /// The constraint requires metadata that carries both basic and lock data; parentId is
        /// passed first to the document service.
        /// </summary>
        public void DownloadNewDocument<T>(T documentMetadata, string parentId) where T : IDocumentBasicMetadata, IDocumentLockMetadata
        {
            downloadDocumentService.AddLocalDocumentIfNeeded(parentId, documentMetadata);
        }

        public void ReDownloadDocument(IDocumentBasicMetadata documentMetadata, RegistryEntry entry)
        {
            // The registry entry goes first here, the reverse of this method's own parameter
            // order.
            downloadDocumentService.DownloadDocumentFromServer(entry, documentMetadata);
        }

        public void DownloadUpdatedDocument(IDocumentBasicMetadata documentMetadata, RegistryEntry documentRegistry)
        {
            downloadDocumentService.DownloadUpdatedDocument(documentRegistry, documentMetadata);
        }
    }
}
