/*
 * Stores each file on disk at root, then one folder per path element, then the name; for example,
 * root "/data" and path ["A12"] put "x.pdf" at "/data/A12/x.pdf". Put creates any missing folders
 * and overwrites an existing file. Get opens a read stream that the caller must dispose; a missing
 * file makes it throw. Delete reports false when nothing is there.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VELTADEX.Maintenance.Documents
{
    /// <summary>
    /// Keeps each file under the root folder, in a sub-folder per path element.
    /// </summary>
    public class FileSystemDocumentProvider : IDocumentProvider
    {
        private readonly string root;

        public FileSystemDocumentProvider(string root)
        {
            this.root = root;
        }

        public bool Put(Stream content, string name, List<string> path)
        {
            var folder = GetFolder(path);
            Directory.CreateDirectory(folder);
            // Copying starts at the current position, not at zero; restoring it needs a seekable
            // stream.
            var start = content.Position;
            using (var file = File.Create(Path.Combine(folder, name)))
            {
                content.CopyTo(file);
            }

            // The caller reads the same stream again for the thumbnail.
            content.Position = start;
            return true;
        }

        public (Stream, string) Get(string name, List<string> path)
        {
            return (File.OpenRead(Path.Combine(GetFolder(path), name)), name);
        }

        public bool Delete(string name, List<string> path)
        {
            var file = Path.Combine(GetFolder(path), name);
            if (!File.Exists(file))
            {
                return false;
            }

            File.Delete(file);
            return true;
        }

        private string GetFolder(List<string> path)
        {
            return Path.Combine(new[] { root }.Concat(path).ToArray());
        }
    }
}
