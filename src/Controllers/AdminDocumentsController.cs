/*
 * Handles uploading, listing, downloading and deleting files attached to interventions,
 * intervention reports and external intervention reports, for admin callers. Each attached file is
 * recorded in a JSON object kept as a string property on the owning entity; the property is picked
 * by the category name through reflection. Each key is a generated file name, and each value holds
 * the category and a small base64 BMP thumbnail. The bytes themselves go to one of two storage
 * providers, chosen by category and given the commonhold id that owns the intervention. Uploads
 * and deletes read, change and write the whole index back, so they run one at a time under a
 * shared semaphore.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Reflection;
using System;
using VELTADEX.Maintenance.API.Model;
using VELTADEX.Maintenance.Documents;
using VELTADEX.Maintenance.Entities;
using VELTADEX.Maintenance.Entities.Helpers;
using VELTADEX.Maintenance.API.Helpers;
using VELTADEX.Maintenance.API.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Drawing.Imaging;
using System.Drawing;

namespace VELTADEX.Maintenance.API.Controllers
{
    [Route("api/admin/documents")]
    [Authorize(AuthenticationSchemes = "Bearer", Policy = "AdminOnly")]
    public class AdminDocumentsController : Controller
    {
        /// <summary>
        /// Static, so it is shared by every controller instance and request in the process. It
        /// allows one upload or delete at a time, so two requests can't each read the index and
        /// overwrite the other's change.
        /// </summary>
        private static readonly SemaphoreSlim documentListSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Cache for the UserId property; it stays null until that property is first read.
        /// </summary>
        private string userId;
        private readonly IDocumentProvider documentProvider;
        private readonly IDocumentProvider imageProvider;
        private readonly UserManager<ApplicationUser> userManager;
        private readonly InterventionService interventionService;
        private readonly InterventionReportService interventionReportService;
        private readonly InterventionExternalReportService interventionExternalReportService;
        private readonly CommonholdService commonholdService;
        private readonly ILogger<AdminDocumentsController> logger;

        /// <summary>
        /// Both providers are taken from the factory once per controller instance: one for the
        /// Images category and one for every other category.
        /// </summary>
        public AdminDocumentsController(DocumentProviderFactory factory,
            InterventionService interventionService,
            InterventionReportService interventionReportService,
            InterventionExternalReportService interventionExternalReportService,
            CommonholdService commonholdService,
            UserManager<ApplicationUser> userManager,
            ILogger<AdminDocumentsController> logger)

        {
            this.userManager = userManager;
            documentProvider = factory.GetDocumentsProvider();
            imageProvider = factory.GetImagesProvider();
            this.interventionService = interventionService;
            this.interventionReportService = interventionReportService;
            this.interventionExternalReportService = interventionExternalReportService;
            this.commonholdService = commonholdService;
            this.logger = logger;
        }

        /// <summary>
        /// Resolves the caller's id from the current principal on first read and returns the cached
        /// value after that.
        /// </summary>
        protected string UserId
        {
            get
            {
                if (string.IsNullOrEmpty(userId))
                    userId = userManager.GetUserId(User);

                return userId;

            }
        }

        [HttpPost]
        public async Task<IActionResult> Post(IFormFile file, string category, string index)
        {
            return await InternalPost(file, category, index, null);
        }

        /// <summary>
        /// The public actions pass null for userId. Other callers can pass an id, which is then
        /// forwarded to every service lookup and update below.
        /// </summary>
        internal async Task<IActionResult> InternalPost(IFormFile file, string category, string index, string userId)
        {
            // Validation failures answer with status 500, not 400.
            if (string.IsNullOrEmpty(category) || string.IsNullOrEmpty(index))
                return StatusCode(500, "Document category is required");

            if (file == null)
                return StatusCode(500, "Document content is required");

            // The index comes in as a JSON string such as
            // {"Context":"InterventionReport","ContextId":"42"}; malformed JSON throws before the
            // semaphore is taken.
            var indexObj = JsonConvert.DeserializeObject<DocumentIndex>(index);
            if (string.IsNullOrEmpty(indexObj.Context) || string.IsNullOrEmpty(indexObj.ContextId))
                return StatusCode(500, "Document index is required");

            // From here until the finally block releases it, no other upload or delete can change
            // any document index.
            await documentListSemaphore.WaitAsync();
            try
            {
                // Get Document List from Context
                var documents = await GetContextDocumentsAsync(indexObj, category, userId);
                // A null list comes from GetContextDocumentsAsync, for example when the context is
                // not one of the three it knows, and ends the request before anything is stored.
                if (documents == null)
                    return StatusCode(403, "Access to index not allowed");

                var commonholdId = await GetContextCommonholdAsync(indexObj, userId);
                // For "scan.PDF" this gives "PDF"; a name with no extension gives an empty string,
                // so the stored name ends with a dot.
                var fileExtension = System.IO.Path.GetExtension(file.FileName).TrimStart('.');
                var filename = CreateFilename(indexObj, fileExtension);
                try
                {
                    using (var fileStream = file.OpenReadStream())
                    {
                        var provider = GetProvider(category);
                        if (provider == null)
                            throw new NotImplementedException("No provider configured");

                        // The commonhold id is passed to the provider as a one-element list.
                        if (!provider.Put(fileStream, filename, new List<string>() { commonholdId }))
                            return StatusCode(500, "Error saving file");

                        // Only the exact string "Images" takes the stream path, which decodes the
                        // upload itself. Any other category gets the system icon for the file's
                        // extension. The new entry is then added under the generated name;
                        // JObject.Add throws if that key already exists, and the catch below turns
                        // that into a 500.
                        var thumbnail = category == "Images" ? GetThumbnail(fileStream) : GetThumbnail(filename);

                        // Add file to document Index and save it in context
                        documents.Add(filename, JObject.FromObject(new { category = category, data = "data:image/bmp;base64," + thumbnail }));
                    }
                }
                catch (Exception ex)
                {
                    // Catches failures from opening the stream, the provider, thumbnail decoding
                    // and the index insert. Only the message is logged.
                    logger.LogError(ex.Message);
                    return StatusCode(500, "Error saving file");
                }

                // Writes the whole updated index, not just the new entry, back into the entity
                // property named by the category.
                var result = await SaveContextFilesAsync(indexObj, category, documents, userId);

                if (!result.Success)
                    return StatusCode(500, "Error indexing file");

                return Ok(filename);
            }
            finally
            {
                // Runs on every exit path, including early returns and exceptions thrown by
                // int.Parse or the services, so the semaphore is always released.
                documentListSemaphore.Release();
            }
        }

        /// <summary>
        /// Decodes the uploaded image and shrinks it so its longer side is 64 pixels. An
        /// undecodable stream throws out of Image.FromStream to the caller; only encoding errors
        /// are caught here.
        /// </summary>
        private string GetThumbnail(Stream fileStream)
        {

            using (Image image = Image.FromStream(fileStream))
            {
                Size analyzedSize = GetThumbnailSize(image.Width, image.Height);
                using Image thumb = image.GetThumbnailImage(analyzedSize.Width, analyzedSize.Height, null, IntPtr.Zero);
                try
                {
                    return ImageToBase64(thumb, ImageFormat.Bmp);

                }
                catch (Exception ex)
                {
                    logger.LogError(ex.Message);
                }
            }
            // Reached only when BMP encoding failed and was logged. The caller then stores a data
            // URI with an empty payload.
            return null;
        }

        /// <summary>
        /// Builds a thumbnail for a non-image file from the large system icon for its extension,
        /// scaled the same way as images.
        /// </summary>
        private string GetThumbnail(string fileName)
        {
            // Path.GetExtension keeps the leading dot here, for example ".pdf".
            Icon iconFromPath = IconHelper.IconFromExtension(System.IO.Path.GetExtension(fileName), IconHelper.SystemIconSize.Large);
            using (var image = iconFromPath.ToBitmap())
            {
                Size analyzedSize = GetThumbnailSize(image.Width, image.Height);
                using Image thumb = image.GetThumbnailImage(analyzedSize.Width, analyzedSize.Height, null, IntPtr.Zero);
                try
                {
                    return ImageToBase64(thumb, ImageFormat.Bmp);

                }
                catch (Exception ex)
                {
                    logger.LogError(ex.Message);
                }
            }
            return null;
        }


        [HttpGet]
        public async Task<IActionResult> List([FromQuery]string documentIndex, [FromQuery]string category)
        {
            // The index arrives as a JSON string in the query; a missing value makes the
            // deserializer yield null or throw, and null is answered as "Document index is
            // required".
            return await InternalList(JsonConvert.DeserializeObject<DocumentIndex>(documentIndex), category, null);
        }

        /// <summary>
        /// A read-only lookup, so it does not take the semaphore and may run while an upload or
        /// delete is in progress.
        /// </summary>
        internal async Task<IActionResult> InternalList(DocumentIndex documentIndex, string category, string userId)
        {

            if (documentIndex == null || string.IsNullOrEmpty(documentIndex.Context) || string.IsNullOrEmpty(documentIndex.ContextId))
                return StatusCode(500, "Document index is required");

            var documents = await GetContextDocumentsAsync(documentIndex, category, userId);

            if (documents == null)
                return StatusCode(500, "Unable to find document");

            return Ok(documents);
        }

        /// <summary>
        /// Unlike List, the DocumentIndex here is bound from separate query fields, not from a JSON
        /// string.
        /// </summary>
        [HttpGet("{id}")]
        public async Task<IActionResult> Get(string id, [FromQuery]DocumentIndex documentIndex, [FromQuery]string category)
        {
            return await InternalGet(id, documentIndex, category, null);
        }

        internal async Task<IActionResult> InternalGet(string id, DocumentIndex documentIndex, string category, string userId)
        {
            if (string.IsNullOrEmpty(id))
                return StatusCode(500, "Document id is required");

            if (documentIndex == null || string.IsNullOrEmpty(documentIndex.Context) || string.IsNullOrEmpty(documentIndex.ContextId))
                return StatusCode(500, "Document index is required");

            var documents = await GetContextDocumentsAsync(documentIndex, category, userId);

            if (documents == null)
                return StatusCode(500, "Unable to find document");
            // The id must be a key in the entity's index before the provider is asked for it, so
            // only indexed files can be fetched through this action.
            if (!documents.ContainsKey(id))
                return StatusCode(500, "Unable to find document");

            var commonholdId = await GetContextCommonholdAsync(documentIndex, userId);
            var provider = GetProvider(category);
            // The provider returns the content stream and a download name; category must not be
            // null, because GetProvider upper-cases it.
            var doc = provider.Get(id, new List<string>() { commonholdId });
            // The stream is copied whole into memory and then disposed; the response is sent as a
            // generic binary download under the provider's name.
            using (doc.Item1)
                return File(ReadFully(doc.Item1), "application/octet-stream", doc.Item2);
        }

        [HttpDelete("{id}")]
        public async Task<IActionResult> Delete(string id, [FromQuery]DocumentIndex documentIndex, [FromQuery]string category)
        {
            if (string.IsNullOrEmpty(id))
                return StatusCode(500, "Document id is required");

            if (documentIndex == null || string.IsNullOrEmpty(documentIndex.Context) || string.IsNullOrEmpty(documentIndex.ContextId))
                return StatusCode(500, "Document index is required");

            // Delete calls no internal helper that takes a caller id; every service call below
            // uses the cached field or null.
            await documentListSemaphore.WaitAsync();
            try
            {
                var documents = await GetContextDocumentsAsync(documentIndex, category, userId);

                if (documents == null)
                    return StatusCode(500, "Unable to find document");
                if (!documents.ContainsKey(id))
                    return StatusCode(500, "Unable to find document");

                var commonholdId = await GetContextCommonholdAsync(documentIndex, userId);
                var provider = GetProvider(category);

                // The stored file is removed first; the index is changed only if that returned
                // true.
                var result = provider.Delete(id, new List<string>() { commonholdId });

                if (result)
                {
                    // This check ignores case under the current culture, while the helpers at the
                    // end of the class lower-case the context invariantly.
                    if (documentIndex.Context.Equals("Intervention", StringComparison.CurrentCultureIgnoreCase))
                    {
                        var intervention = await interventionService.GetAsync(int.Parse(documentIndex.ContextId), null);
                        // The category selects the entity's string property that holds its index,
                        // matched case-insensitively; the entry is removed from a freshly loaded
                        // copy, not from the list read above.
                        var prop = intervention.GetType().GetProperty(category, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                        prop.SetValue(intervention, RemoveDocument(prop.GetValue(intervention) as string, id));
                        result = (await interventionService.UpdateAsync(intervention, null)).Success;
                    }
                    else if (documentIndex.Context.Equals("InterventionReport", StringComparison.CurrentCultureIgnoreCase))
                    {
                        var entity = await interventionReportService.GetAsync(int.Parse(documentIndex.ContextId), null);
                        var prop = entity.GetType().GetProperty(category, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                        prop.SetValue(entity, RemoveDocument(prop.GetValue(entity) as string, id));
                        result = (await interventionReportService.UpdateAsync(entity, null)).Success;
                    }
                    else if (documentIndex.Context.Equals("InterventionExternalReport", StringComparison.CurrentCultureIgnoreCase))
                    {
                        var entity = await interventionExternalReportService.GetAsync(int.Parse(documentIndex.ContextId), null);
                        var prop = entity.GetType().GetProperty(category, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                        prop.SetValue(entity, RemoveDocument(prop.GetValue(entity) as string, id));
                        result = (await interventionExternalReportService.UpdateAsync(entity, null)).Success;
                    }
                }

                // The answer is 200 even when deletion or the index update failed; the deleted
                // flag carries the outcome.
                return Ok(new { deleted = result });
            }
            finally
            {
                documentListSemaphore.Release();
            }
        }

        /// <summary>
        /// Parses the stored index, drops the key if it is present and returns the JSON
        /// re-serialized in indented form. A missing key is not an error; a null or non-object
        /// string makes Parse throw.
        /// </summary>
        private string RemoveDocument(string documents, string documentId)
        {
            var jsonDocuments = JObject.Parse(documents);
            jsonDocuments.Remove(documentId);
            return jsonDocuments.ToString();
        }

        private async Task<string> GetContextCommonholdAsync(DocumentIndex index, string userId)
        {
            // ContextId is the intervention id directly for the "intervention" context, and is
            // replaced by the report's InterventionId for either report context.
            var interventionId = int.Parse(index.ContextId);

            if (string.Equals(index.Context.ToLowerInvariant(), "interventionreport"))
            {
                var report = await interventionReportService.GetAsync(int.Parse(index.ContextId), userId);
                interventionId = report.InterventionId;
            }
            else if (string.Equals(index.Context.ToLowerInvariant(), "interventionexternalreport"))
            {
                var report = await interventionExternalReportService.GetAsync(int.Parse(index.ContextId), userId);
                interventionId = report.InterventionId;
            }

            var intervention = await interventionService.GetAsync(interventionId, userId);
            // Get commonhold to get upload to the right commonhold folder
            var commonhold = await commonholdService.GetAsync(intervention.CommonholdId);
            // The commonhold object's string form is what the providers receive as the folder key.
            return commonhold.ToString();
        }

        /// <summary>
        /// Returns the index for the given category as a JObject from the matching service. Any
        /// context other than the three listed, compared case-insensitively, gives null.
        /// </summary>
        private async Task<JObject> GetContextDocumentsAsync(DocumentIndex index, string category, string userId)
        {
            var context = index.Context.ToLowerInvariant();
            switch (context)
            {
                case "intervention":
                    return await interventionService.GetDocumentsAsync(int.Parse(index.ContextId), category, userId);
                case "interventionreport":
                    return await interventionReportService.GetDocumentsAsync(int.Parse(index.ContextId), category, userId);
                case "interventionexternalreport":
                    return await interventionExternalReportService.GetDocumentsAsync(int.Parse(index.ContextId), category, userId);
            }

            return null;
        }


        /// <summary>
        /// Mirrors GetContextDocumentsAsync: loads the entity, overwrites the category property
        /// with the serialized index and saves it. An unknown context returns null, but
        /// InternalPost has already stopped such requests.
        /// </summary>
        private async Task<Result> SaveContextFilesAsync(DocumentIndex index, string category, JObject documentList, string userId)
        {
            var context = index.Context.ToLowerInvariant();
            switch (context)
            {
                case "intervention":
                    var intervention = await interventionService.GetAsync(int.Parse(index.ContextId), userId);
                    if (intervention != null)
                    {
                        // GetProperty returns null if no property matches the category, so the
                        // category must name a string property of the entity.
                        intervention.GetType().GetProperty(category, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase).SetValue(intervention, documentList.ToString());
                        return await interventionService.UpdateAsync(intervention, userId);
                    }

                    return new Result(false, "Intervention not found");
                case "interventionreport":
                    var report = await interventionReportService.GetAsync(int.Parse(index.ContextId), userId);
                    if (report != null)
                    {
                        report.GetType().GetProperty(category, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase).SetValue(report, documentList.ToString());
                        return await interventionReportService.UpdateAsync(report, userId);
                    }

                    return new Result(false, "Intervention report not found");
                case "interventionexternalreport":
                    var externalReport = await interventionExternalReportService.GetAsync(int.Parse(index.ContextId), userId);
                    if (externalReport != null)
                    {
                        externalReport.GetType().GetProperty(category, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase).SetValue(externalReport, documentList.ToString());
                        return await interventionExternalReportService.UpdateAsync(externalReport, userId);
                    }

                    return new Result(false, "Intervention external report not found");
            }

            return null;
        }

        /// <summary>
        /// Gives names like "REP.42.&lt;17-digit local timestamp&gt;.PDF": "INT" only for the
        /// Intervention context, "REP" for both report contexts. The millisecond timestamp plus the
        /// upload semaphore keeps names from the same context apart within one process.
        /// </summary>
        private string CreateFilename(DocumentIndex index, string fileExtension)
        {
            var prefix = string.Equals(index.Context, "Intervention", StringComparison.InvariantCultureIgnoreCase) ? "INT" : "REP";
            return prefix + "." + index.ContextId + "." + DateTime.Now.ToString("yyyyMMddHHmmssfff") + "." + fileExtension;
        }


        /// <summary>
        /// Copies from the stream's current position to its end.
        /// </summary>
        private static byte[] ReadFully(Stream input)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                input.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// "images" in any letter case goes to the image provider; every other category, including
        /// unknown ones, goes to the document provider.
        /// </summary>
        private IDocumentProvider GetProvider(string category)
        {
            var categoryName = category.ToUpperInvariant();
            if (categoryName == "IMAGES")
                return imageProvider;

            return documentProvider;
        }

        /// <summary>
        /// Scales so the longer side becomes 64 and the other keeps the ratio, truncated. For
        /// example 1920x1080 gives a factor of 64/1920, so 64x36; 300x1000 gives 19x64. A 200x200
        /// square uses the else branch and gives 64x64, and smaller images are enlarged, so 32x16
        /// becomes 64x32.
        /// </summary>
        private static Size GetThumbnailSize(int originalWidth, int originalHeight)
        {
            // Compute best factor to scale entire image based on larger dimension.
            double factor;
            // Equal sides fall to the else branch, which gives the same factor.
            if (originalWidth > originalHeight)
            {
                factor = (double)64 / originalWidth;
            }
            else
            {
                factor = (double)64 / originalHeight;
            }
            // Return thumbnail size.
            return new Size((int)(originalWidth * factor), (int)(originalHeight * factor));
        }

        /// <summary>
        /// Encodes the image in the given format into memory and returns the bytes as a plain
        /// base64 string, without the data URI prefix that InternalPost adds.
        /// </summary>
        private static string ImageToBase64(Image image, ImageFormat format)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // Convert Image to byte[]
                image.Save(ms, format);
                byte[] imageBytes = ms.ToArray();

                // Convert byte[] to Base64 String
                string base64String = Convert.ToBase64String(imageBytes);
                return base64String;
            }
        }
    }
}
