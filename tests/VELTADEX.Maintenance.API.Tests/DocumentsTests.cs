/*
 * Tests the document endpoints through the shared fixture: uploading multipart forms that carry a
 * category, a JSON index naming a context and id, and a file, then listing, downloading and
 * deleting them. Other tests reach intervention, report and external-report files through the
 * technician routes. Each test builds its own commonhold key from a random guid and creates
 * interventions in it, so the files it stores under FilesRoot/category/commonhold/name are its
 * own. Upload builds the form, Index builds the index text, and Post sends the form as the admin,
 * checks for 200 and returns the body, which the tests use as the stored file name.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace VELTADEX.Maintenance.API.Tests
{
    /// <summary>
    /// Classes in the same xUnit collection share one ApiFixture instance and do not run in
    /// parallel with each other.
    /// </summary>
    [Collection("api")]
    public class DocumentsTests
    {
        /// <summary>
        /// The collection fixture is injected by xUnit through the constructor.
        /// </summary>
        private readonly ApiFixture api;

        public DocumentsTests(ApiFixture api)
        {
            this.api = api;
        }

        /// <summary>
        /// Each part is added only when its argument is non-null, so a test can drop one part to
        /// check how the server refuses the upload. A null byte array drops the file part whatever
        /// the name is.
        /// </summary>
        private static MultipartFormDataContent Upload(string category, string index, string name, byte[] bytes)
        {
            var form = new MultipartFormDataContent();
            if (category != null)
            {
                form.Add(new StringContent(category), "category");
            }

            if (index != null)
            {
                form.Add(new StringContent(index), "index");
            }

            if (bytes != null)
            {
                // The file goes in the part named "file", and the given name is sent as its file
                // name.
                form.Add(new ByteArrayContent(bytes), "file", name);
            }

            return form;
        }

        /// <summary>
        /// Doubled braces are literal braces in the interpolated string, so "Intervention" and 7
        /// give {"context":"Intervention","contextId":"7"}, with the id as a JSON string. The
        /// context is inserted without JSON escaping, so it must not contain quotes.
        /// </summary>
        private static string Index(string context, int id) => $"{{\"context\":\"{context}\",\"contextId\":\"{id}\"}}";

        private async Task<string> Post(string category, string index, string name, byte[] bytes)
        {
            var response = await api.Send("Admin", HttpMethod.Post, "/api/admin/documents", Upload(category, index, name, bytes));
            var text = await response.Content.ReadAsStringAsync();
            // The body is passed as the assertion message, so a failed upload shows the server's
            // error text.
            Assert.True(response.StatusCode == HttpStatusCode.OK, text);
            return text;
        }

        [Fact]
        public async Task AdminUploadsListsDownloadsAndDeletesDocumentsAndImages()
        {
            // The key is "DOC" plus the first 8 hex digits of a guid. This makes a fresh folder
            // under FilesRoot for each run.
            var hold = "DOC" + Guid.NewGuid().ToString("N").Substring(0, 8);
            api.AddCommonhold(hold);
            var id = await api.CreateIntervention(hold);
            var png = ApiFixture.Png(120, 80);
            // These are the minimal bytes of a PDF: a version header and the end-of-file marker.
            var pdf = Encoding.ASCII.GetBytes("%PDF-1.4\n%%EOF\n");

            var image = await Post("Images", Index("Intervention", id), "foto.png", png);
            // A second upload within the same second gets a name of its own.
            var second = await Post("Images", Index("Intervention", id), "planta.png", png);
            var document = await Post("Documents", Index("Intervention", id), "orcamento.pdf", pdf);
            // This file has no extension. It stays behind after the .pdf is deleted, which shows
            // that the delete removes only the named file.
            var withoutExtension = await Post("Documents", Index("Intervention", id), "LEIAME", pdf);
            // Names stored for an intervention start with "INT.{id}.", for example "INT.42." for
            // id 42. The original extension is kept, as the .pdf check shows.
            Assert.StartsWith($"INT.{id}.", image);
            Assert.EndsWith(".pdf", document);
            Assert.True(File.Exists(Path.Combine(api.FilesRoot, "Images", hold, image)));
            Assert.True(File.Exists(Path.Combine(api.FilesRoot, "Documents", hold, document)));

            // The listing is a JSON object keyed by stored name, in upload order. It holds only
            // the files of the requested category.
            var images = (JObject)await api.Get("Admin", $"/api/admin/documents?documentIndex={Uri.EscapeDataString(Index("Intervention", id))}&category=Images");
            Assert.Equal(new[] { image, second }, images.Properties().Select(x => x.Name).ToArray());
            // Every entry carries a data URI with a bmp thumbnail, including the PDF entry.
            Assert.StartsWith("data:image/bmp;base64,", (string)images[image]["data"]);
            var documents = (JObject)await api.Get("Admin", $"/api/admin/documents?documentIndex={Uri.EscapeDataString(Index("Intervention", id))}&category=Documents");
            Assert.StartsWith("data:image/bmp;base64,", (string)documents[document]["data"]);

            // Download and delete take Context, ContextId and category as query parameters instead
            // of the JSON index. The download returns the stored bytes unchanged.
            var downloaded = await api.Send("Admin", HttpMethod.Get, $"/api/admin/documents/{image}?Context=Intervention&ContextId={id}&category=Images");
            Assert.Equal(png, await downloaded.Content.ReadAsByteArrayAsync());

            // A delete answers {"deleted": true} and removes the file from disk.
            var deleted = await api.Json("Admin", HttpMethod.Delete, $"/api/admin/documents/{document}?Context=Intervention&ContextId={id}&category=Documents");
            Assert.True((bool)deleted["deleted"]);
            Assert.False(File.Exists(Path.Combine(api.FilesRoot, "Documents", hold, document)));
            var kept = (JObject)await api.Get("Admin", $"/api/admin/documents?documentIndex={Uri.EscapeDataString(Index("Intervention", id))}&category=Documents");
            Assert.Equal(new[] { withoutExtension }, kept.Properties().Select(x => x.Name).ToArray());
        }

        [Fact]
        public async Task UploadsAndReadsAreRefusedWithoutCategoryIndexFileOrAKnownDocument()
        {
            var hold = "DOC" + Guid.NewGuid().ToString("N").Substring(0, 8);
            api.AddCommonhold(hold);
            var id = await api.CreateIntervention(hold);
            // The content is arbitrary, because every case here is refused before the file is
            // stored.
            var bytes = new byte[] { 1, 2, 3 };

            // Each case drops or spoils one part. A missing index gets the same "Document category
            // is required" text as a missing category. An index without contextId is refused as a
            // missing index, and an id with no intervention is refused as access not allowed.
            foreach (var (form, message) in new[]
            {
                (Upload(null, Index("Intervention", id), "a.txt", bytes), "Document category is required"),
                (Upload("Documents", null, "a.txt", bytes), "Document category is required"),
                (Upload("Documents", Index("Intervention", id), null, null), "Document content is required"),
                (Upload("Documents", "{\"context\":\"Intervention\"}", "a.txt", bytes), "Document index is required"),
                (Upload("Documents", Index("Intervention", 999999), "a.txt", bytes), "Access to index not allowed"),
            })
            {
                var response = await api.Send("Admin", HttpMethod.Post, "/api/admin/documents", form);
                // Errors come back as plain text rather than JSON.
                Assert.Equal(message, await response.Content.ReadAsStringAsync());
                Assert.NotEqual(HttpStatusCode.OK, response.StatusCode);
            }

            // An unknown name answers 500 with "Unable to find document" on download. Delete gives
            // the same text.
            var missing = await api.Send("Admin", HttpMethod.Get, $"/api/admin/documents/none.txt?Context=Intervention&ContextId={id}&category=Documents");
            Assert.Equal(HttpStatusCode.InternalServerError, missing.StatusCode);
            Assert.Equal("Unable to find document", await missing.Content.ReadAsStringAsync());
            var notDeleted = await api.Send("Admin", HttpMethod.Delete, $"/api/admin/documents/none.txt?Context=Intervention&ContextId={id}&category=Documents");
            Assert.Equal("Unable to find document", await notDeleted.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task TechnicianListsDownloadsAndUploadsFilesOfTheirInterventionsAndReports()
        {
            var hold = "DOC" + Guid.NewGuid().ToString("N").Substring(0, 8);
            api.AddCommonhold(hold);
            var id = await api.CreateIntervention(hold);
            // This intervention belongs to technician 2, not to the signed-in technician.
            var others = await api.CreateIntervention(hold, technicianId: 2);
            var png = ApiFixture.Png(30, 60);
            var onIntervention = await Post("Images", Index("Intervention", id), "foto.png", png);
            // The upload runs as the admin, so a file exists that the technician must not be able
            // to list.
            await Post("Images", Index("Intervention", others), "foto.png", png);

            var listed = (JObject)await api.Get(ApiFixture.Technician, $"/api/interventions/{id}/Images");
            Assert.True(listed.ContainsKey(onIntervention));
            var download = await api.Send(ApiFixture.Technician, HttpMethod.Get, $"/api/interventions/{id}/Images/{onIntervention}");
            Assert.Equal(png, await download.Content.ReadAsByteArrayAsync());
            // Listing the files of another technician's intervention answers 500.
            Assert.Equal(HttpStatusCode.InternalServerError, (await api.Send(ApiFixture.Technician, HttpMethod.Get, $"/api/interventions/{others}/Images")).StatusCode);

            var report = await api.StartReport(id);
            // A report save carries its own files.
            var saved = await api.Send(ApiFixture.Technician, HttpMethod.Put, $"/api/interventions/{id}/reports/{report}/3", ApiFixture.Form(ApiFixture.Report(id, new object[0]), ("images", "antes.jpg", png)));
            Assert.Equal(HttpStatusCode.OK, saved.StatusCode);

            // Only the file part is sent; the report route itself supplies the context and the
            // category.
            var upload = new MultipartFormDataContent { { new ByteArrayContent(Encoding.UTF8.GetBytes("notas")), "file", "notas.txt" } };
            var uploaded = await api.Send(ApiFixture.Technician, HttpMethod.Post, $"/api/interventions/{id}/reports/{report}/Documents", upload);
            var name = await uploaded.Content.ReadAsStringAsync();
            Assert.Equal(HttpStatusCode.OK, uploaded.StatusCode);
            // Names stored for a report start with "REP.{report}.".
            Assert.StartsWith($"REP.{report}.", name);

            var documents = (JObject)await api.Get(ApiFixture.Technician, $"/api/interventions/{id}/reports/{report}/Documents");
            Assert.True(documents.ContainsKey(name));
            var images = (JObject)await api.Get(ApiFixture.Technician, $"/api/interventions/{id}/reports/{report}/Images");
            // Single fails unless the report has exactly one image, the one saved with the report.
            var image = images.Properties().Single().Name;
            var fromReport = await api.Send(ApiFixture.Technician, HttpMethod.Get, $"/api/interventions/{id}/reports/{report}/Images/{image}");
            Assert.Equal(png, await fromReport.Content.ReadAsByteArrayAsync());
            var text = await api.Send(ApiFixture.Technician, HttpMethod.Get, $"/api/interventions/{id}/reports/{report}/Documents/{name}");
            Assert.Equal("notas", await text.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task ExternalReportFilesAreStoredAndDownloaded()
        {
            var hold = "DOC" + Guid.NewGuid().ToString("N").Substring(0, 8);
            api.AddCommonhold(hold);
            var id = await api.CreateIntervention(hold);
            var pdf = Encoding.ASCII.GetBytes("%PDF-1.4 fatura");
            // An external report is posted as one form that carries the model and a "documents"
            // file part.
            var filed = await api.Send(ApiFixture.Technician, HttpMethod.Post, $"/api/interventions/{id}/externalreports", ApiFixture.Form(
                new { interventionId = id, dateStart = DateTime.Today, observations = "Externo", materials = new object[0], services = new object[0] },
                ("documents", "fatura.pdf", pdf)));
            Assert.Equal(HttpStatusCode.OK, filed.StatusCode);

            var report = (int)(await api.Get(ApiFixture.Technician, $"/api/interventions/{id}/externalreports")).Single()["id"];
            // The stored name is not in the API reply. It is read from the report's Documents
            // column, a JSON object keyed by stored name.
            var index = JObject.Parse(api.Db(c => c.InterventionExternalReports.Single(x => x.Id == report).Documents));
            var name = index.Properties().Single().Name;
            var download = await api.Send(ApiFixture.Technician, HttpMethod.Get, $"/api/interventions/{id}/externalreports/{report}/Documents/{name}");
            Assert.Equal(pdf, await download.Content.ReadAsByteArrayAsync());
        }
    }
}
