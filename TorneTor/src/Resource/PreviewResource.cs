/*
 * Downloads document previews into a per-user cache file named by document, version and size,
 * returning an existing file without downloading. A static semaphore allows at most five downloads
 * at a time across all instances. When the server says no preview is available, an empty
 * placeholder file is written so later calls find it and skip the request. Other failures are
 * logged or ignored, and the path is returned even when no file was written.
 */
using TorneTor.Rest.Clients.Documents;
using TorneTor.Rest.Exceptions;
using TorneTor.Utils;
using log4net;
using System;
using System.IO;
using System.Threading;

namespace TorneTor.Resource
{
    public class PreviewResource
    {
        /// <summary>
        /// Static, so the limit of five concurrent downloads is shared by every instance in the
        /// process.
        /// </summary>
        private static Semaphore _pool = new Semaphore(5, 5);
        private readonly IDocumentRestClient documentRestClient;

        private readonly ILog logger = LogManager.GetLogger(typeof(PreviewResource));

        public PreviewResource(IDocumentRestClient documentRestClient)
        {
            this.documentRestClient = documentRestClient;
        }

        public string GetPreview(string userId, string documentId, long version, PreviewSize size)
        {
            var previewPath = GetPreviewFilePath(userId, documentId, version, size);
            try
            {
                // An empty placeholder also counts as existing, so unsupported previews are not
                // requested again.
                if (!File.Exists(previewPath))
                {
                    try
                    {
                        // Blocks until one of the five download slots is free. The slot is
                        // returned in the finally block.
                        _pool.WaitOne();
                        using (var stream = documentRestClient.DownloadPreview(userId, documentId, size, version))
                        using (var fileStream = File.OpenWrite(previewPath))
                        {
                            try
                            {
                                stream.CopyTo(fileStream);
                            }
                            catch
                            {
                                // Remove the incomplete file so the next call downloads it again.
                                fileStream.Dispose();
                                // The stream was disposed just above so the file can be deleted;
                                // the enclosing using disposes it again without effect.
                                File.Delete(previewPath);
                                throw;
                            }
                        }
                    }
                    finally
                    {
                        _pool.Release();
                    }
                }
            }
            catch (RestClientException ex) when (ex is NotFoundException || ex is NotAcceptableException || ex is ForbiddenException)
            {
                logger.DebugFormat("Previews are not supported for document '{0}'.", documentId);
                CreatePlaceholderPreview(previewPath);
            }
            catch (NotConnectedException)
            {
                // The document won't be downloaded until the app is in sync mode again.
                // There is therefore no point in creating a placeholder if it wasn't downloaded in the first place.
            }
            catch (Exception ex)
            {
                // No placeholder is written here, so the next call attempts the download again.
                logger.WarnFormat("Error downloading preview for document '{0}' in {1}: {2}", documentId, size, ex);
            }

            return previewPath;
        }

        private static void CreatePlaceholderPreview(string previewPath)
        {
            File.Create(previewPath).Dispose();
        }

        private static string GetPreviewFilePath(string userId, string documentId, long version, PreviewSize size)
        {
            // Example: document "d1" at version 3 with a size whose numeric value is 2 is stored
            // as "d1_3x2".
            return Path.Combine(DataPathUtils.GetPreviewFilePath(userId), $"{documentId}_{version}x{(int)size}");
        }
    }
}
