using Microsoft.Extensions.Configuration;

namespace VELTADEX.Maintenance.Documents
{
    /// <summary>
    /// Gives the providers of the two file categories, rooted at the folders of the settings
    /// Documents:DocumentsPath and Documents:ImagesPath.
    /// </summary>
    public class DocumentProviderFactory
    {
        private readonly IConfiguration configuration;

        public DocumentProviderFactory(IConfiguration configuration)
        {
            this.configuration = configuration;
        }

        public IDocumentProvider GetDocumentsProvider()
        {
            return new FileSystemDocumentProvider(configuration["Documents:DocumentsPath"]);
        }

        public IDocumentProvider GetImagesProvider()
        {
            return new FileSystemDocumentProvider(configuration["Documents:ImagesPath"]);
        }
    }
}
