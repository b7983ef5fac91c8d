/*
 * Holds a cached element with its child list. GetChildren treats a null Children as meaning no
 * listing has been cached yet.
 */
using System.Collections.Generic;
using TorneTor.CommunicationService.Model;

namespace TorneTor.FileSystem.Cache {
    public class CachedFileSystemElement {
        public IFileSystemElement Element { get; set; }
        public IList<IFileSystemElement> Children { get; set; }
    }
}
