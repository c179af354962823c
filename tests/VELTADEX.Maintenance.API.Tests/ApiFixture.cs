/*
 * Hosts the whole API in memory with TestServer. It uses the database named by an environment
 * variable, or a local default, and puts the document and image folders under a new temp
 * directory. Tests talk to it through Send, Json and Get, which attach a bearer token that is
 * fetched by the password grant and cached for each user and scope. CreateIntervention,
 * StartReport, Report and Form build the requests that the intervention tests repeat, and Db runs
 * a query on a scoped database context. Dispose stops the client and the server and deletes the
 * temp folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VELTADEX.Maintenance.API.Model;
using Xunit;

namespace VELTADEX.Maintenance.API.Tests
{
    /// <summary>
    /// Starts the program through Startup in Development on the test database, which the start
    /// migrates.
    /// </summary>
    public class ApiFixture : IDisposable
    {
        /// <summary>
        /// Token signs every user in with this password.
        /// </summary>
        public const string Password = "<initial-password>";
        /// <summary>
        /// The account that tests use for technician-route calls; its technician record is
        /// technician 1.
        /// </summary>
        public const string Technician = "António Electricista";
        public const string OtherTechnician = "Zé Trolha";

        /// <summary>
        /// Access tokens keyed by "user|scope", so each pair signs in only once while the fixture
        /// lives.
        /// </summary>
        private readonly Dictionary<string, string> tokens = new Dictionary<string, string>();

        public ApiFixture()
        {
            // This environment variable is how ASP.NET Core names
            // ConnectionStrings:DefaultConnection (a double underscore for the colon); when it is
            // set, it wins over the local default.
            var connection = Environment.GetEnvironmentVariable("ConnectionStrings__DefaultConnection")
                ?? "Host=localhost;Database=veltadex_test;Username=veltadex;Password=veltadex";
            // A unique folder for each fixture keeps uploaded files apart from other runs and lets
            // Dispose delete it in one go.
            FilesRoot = Path.Combine(Path.GetTempPath(), "veltadex-tests-" + Guid.NewGuid().ToString("N"));
            // In-memory settings passed to Startup: the database, the authorization URL and the
            // two upload folders under FilesRoot.
            var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["ConnectionStrings:DefaultConnection"] = connection,
                ["Data:AuthorizationUrl"] = "http://localhost",
                ["Documents:DocumentsPath"] = Path.Combine(FilesRoot, "Documents"),
                ["Documents:ImagesPath"] = Path.Combine(FilesRoot, "Images"),
            }).Build();

            // Constructing the TestServer runs Startup, so the routes and database are ready
            // before any test uses Client.
            Server = new TestServer(new WebHostBuilder()
                .UseEnvironment("Development")
                .UseConfiguration(configuration)
                .UseStartup<Startup>());
            Client = Server.CreateClient();
        }

        public TestServer Server { get; }
        public HttpClient Client { get; }
        public string FilesRoot { get; }

        /// <summary>
        /// Each call gets a new DI scope and with it its own DbContext, which is disposed with the
        /// scope. Results must therefore be materialized inside query, as Single and Count do, and
        /// not returned as a deferred query.
        /// </summary>
        public T Db<T>(Func<VELTADEXMaintenanceDbContext, T> query)
        {
            using (var scope = Server.Services.CreateScope())
            {
                return query(scope.ServiceProvider.GetRequiredService<VELTADEXMaintenanceDbContext>());
            }
        }

        /// <summary>
        /// Password grant at /connect/token as the "admin" client. It returns the raw response, so
        /// callers can inspect a failed sign-in.
        /// </summary>
        public async Task<HttpResponseMessage> RequestToken(string user, string password, string scope = "openid")
        {
            return await Client.PostAsync("/connect/token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "password",
                ["username"] = user,
                ["password"] = password,
                ["client_id"] = "admin",
                ["client_secret"] = "<admin-client-secret>",
                ["scope"] = scope
            }));
        }

        public async Task<string> Token(string user, string scope = "openid")
        {
            // Example: Token("Admin") is cached under "Admin|openid".
            var key = user + "|" + scope;
            if (!tokens.ContainsKey(key))
            {
                var response = await RequestToken(user, Password, scope);
                tokens[key] = (string)JObject.Parse(await response.Content.ReadAsStringAsync())["access_token"];
            }

            return tokens[key];
        }

        /// <summary>
        /// HttpContent, such as a multipart form, is sent as it is; any other object is serialized
        /// to UTF-8 JSON; null sends no body.
        /// </summary>
        public async Task<HttpResponseMessage> Send(string user, HttpMethod method, string url, object body = null)
        {
            var request = new HttpRequestMessage(method, url);
            // Send always uses the default openid scope.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await Token(user));
            if (body is HttpContent content)
            {
                request.Content = content;
            }
            else if (body != null)
            {
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            }

            return await Client.SendAsync(request);
        }

        /// <summary>
        /// When the answer is not 200, the test fails with the method, URL, status code and body
        /// text. Otherwise the body is parsed, and it may be an object, an array or a bare value
        /// such as an id.
        /// </summary>
        public async Task<JToken> Json(string user, HttpMethod method, string url, object body = null)
        {
            var response = await Send(user, method, url, body);
            var text = await response.Content.ReadAsStringAsync();
            Assert.True(response.StatusCode == HttpStatusCode.OK, $"{method} {url}: {(int)response.StatusCode} {text}");
            return JToken.Parse(text);
        }

        public Task<JToken> Get(string user, string url) => Json(user, HttpMethod.Get, url);

        /// <summary>
        /// Creates an intervention through the admin route and returns its id; with a
        /// technician it is assigned to António (technician 1) in status 2.
        /// </summary>
        public async Task<int> CreateIntervention(string commonholdId, int statusId = 2, int? technicianId = 1, int priorityId = 3, DateTime? createdOn = null)
        {
            // Every intervention gets the rate 4.78, which the invoice test reads back.
            var result = await Json("Admin", HttpMethod.Post, "/api/admin/interventions", new
            {
                commonholdId,
                initialObservations = "Intervention on " + commonholdId,
                priorityId,
                statusId,
                technicianId,
                technicianRate = 4.78m,
                createdOn = createdOn ?? DateTime.Now
            });
            // On failure the whole result goes into the message; relatedData holds the new
            // intervention id.
            Assert.True((bool)result["success"], result.ToString());
            return (int)result["relatedData"];
        }

        public async Task<int> StartReport(int intervention)
        {
            // The technician opens a report on the intervention; its id comes back under reportId.
            return (int)(await Json(Technician, HttpMethod.Post, $"/api/interventions/{intervention}/reports"))["reportId"];
        }

        /// <summary>
        /// The JSON model of a report save, times as the technicians' front end sends them.
        /// </summary>
        public static object Report(int intervention, object materials, object unlisted = null) => new
        {
            interventionId = intervention,
            dateStart = "09:00:00",
            dateEnd = "10:30:00",
            duration = 90,
            estimatedDateStart = "09:00:00",
            estimatedDateEnd = "10:00:00",
            estimatedDuration = 60,
            observations = "Feito",
            fullSweep = true,
            materials,
            unlistedMaterials = unlisted ?? new object[0]
        };

        public void AddCommonhold(string id)
        {
            // ExecuteSqlInterpolated sends id as a parameter, and ON CONFLICT DO NOTHING turns a
            // repeat call with the same id into a no-op.
            Db(context => context.Database.ExecuteSqlInterpolated($"INSERT INTO \"Commonholds\" (\"Id\") VALUES ({id}) ON CONFLICT DO NOTHING"));
        }

        /// <summary>
        /// The model goes into a "model" part as JSON text, and each file into its own part under
        /// its field name and file name, as in ("documents", "fatura.txt", bytes).
        /// </summary>
        public static MultipartFormDataContent Form(object model = null, params (string Field, string Name, byte[] Bytes)[] files)
        {
            var form = new MultipartFormDataContent();
            if (model != null)
            {
                form.Add(new StringContent(JsonConvert.SerializeObject(model)), "model");
            }

            foreach (var file in files)
            {
                form.Add(new ByteArrayContent(file.Bytes), file.Field, file.Name);
            }

            return form;
        }

        /// <summary>
        /// A small PNG made by System.Drawing.
        /// </summary>
        public static byte[] Png(int width, int height)
        {
            using (var bitmap = new System.Drawing.Bitmap(width, height))
            using (var stream = new MemoryStream())
            {
                // Marks pixel (1, 1), so width and height must both be at least 2 or SetPixel
                // throws.
                bitmap.SetPixel(1, 1, System.Drawing.Color.Red);
                bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// The client goes before the server. The temp folder is deleted last, together with
        /// everything uploaded into it, if an upload ever created it.
        /// </summary>
        public void Dispose()
        {
            Client.Dispose();
            Server.Dispose();
            if (Directory.Exists(FilesRoot))
            {
                Directory.Delete(FilesRoot, true);
            }
        }
    }

    /// <summary>
    /// Binds the "api" collection name to one shared ApiFixture, which xUnit creates once for the
    /// classes in the collection and disposes after them.
    /// </summary>
    [CollectionDefinition("api")]
    public class ApiCollection : ICollectionFixture<ApiFixture>
    {
    }
}
