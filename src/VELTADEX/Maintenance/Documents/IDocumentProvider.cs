using System.Collections.Generic;
using System.IO;

namespace VELTADEX.Maintenance.Documents
{
    /// <summary>
    /// Stores files by name under a path of folder names (the commonhold).
    /// </summary>
    public interface IDocumentProvider
    {
        bool Put(Stream content, string name, List<string> path);

        /// <summary>
        /// Returns the content and the file name.
        /// </summary>
        (Stream, string) Get(string name, List<string> path);

        bool Delete(string name, List<string> path);
    }
}
