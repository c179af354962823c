/*
 * Tests the admin create, read, update and delete routes for materials and technicians, the
 * lookups of a technician by account id and by email, and the refusal of requests that set or omit
 * an id. It also checks the read-only technician routes open to a non-admin user. Admin writes
 * answer JSON with "success", "message" and, on creation, the new id in "relatedData". The checks
 * rely on users and technician 1 being seeded at start.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace VELTADEX.Maintenance.API.Tests
{
    [Collection("api")]
    public class MaterialsAndTechniciansTests
    {
        private readonly ApiFixture api;

        public MaterialsAndTechniciansTests(ApiFixture api)
        {
            this.api = api;
        }

        [Fact]
        public async Task MaterialsAreCreatedListedReadUpdatedAndDeleted()
        {
            // On success, "relatedData" holds the id of the new material.
            var cable = await api.Json("Admin", HttpMethod.Post, "/api/admin/materials", new { name = "Cabo 2.5mm", defaultPrice = 1.5m, defaultCost = 0.9m });
            var breaker = await api.Json("Admin", HttpMethod.Post, "/api/admin/materials", new { name = "Disjuntor 16A", defaultPrice = 8.25m, defaultCost = 5.1m });
            Assert.True((bool)cable["success"]);
            int cableId = (int)cable["relatedData"], breakerId = (int)breaker["relatedData"];

            var list = await api.Get("Admin", "/api/admin/materials");
            Assert.Contains(list, x => (int)x["id"] == cableId && (string)x["name"] == "Cabo 2.5mm");
            Assert.Contains(list, x => (int)x["id"] == breakerId && (decimal)x["defaultPrice"] == 8.25m);

            // An update sends the full body, not only the changed fields.
            var updated = await api.Json("Admin", HttpMethod.Put, $"/api/admin/materials/{cableId}", new { name = "Cabo 2.5mm azul", defaultPrice = 1.6m, defaultCost = 0.9m });
            Assert.True((bool)updated["success"]);
            var cableRead = await api.Get("Admin", $"/api/admin/materials/{cableId}");
            Assert.Equal("Cabo 2.5mm azul", (string)cableRead["name"]);
            Assert.Equal(1.6m, (decimal)cableRead["defaultPrice"]);

            Assert.True((bool)(await api.Json("Admin", HttpMethod.Delete, $"/api/admin/materials/{breakerId}"))["success"]);
            // Reading a deleted id answers 204 No Content rather than 404.
            Assert.Equal(HttpStatusCode.NoContent, (await api.Send("Admin", HttpMethod.Get, $"/api/admin/materials/{breakerId}")).StatusCode);
        }

        [Fact]
        public async Task CreateWithAnIdAndUpdateOrDeleteWithoutOneAreRefused()
        {
            // A create must not carry an id, and an update or delete needs a non-zero id. Each is
            // refused with success false and not an HTTP error; the material create gives the
            // message "Argumentos inválidos".
            var create = await api.Json("Admin", HttpMethod.Post, "/api/admin/materials", new { id = 5, name = "X" });
            Assert.False((bool)create["success"]);
            Assert.Equal("Argumentos inválidos", (string)create["message"]);
            Assert.False((bool)(await api.Json("Admin", HttpMethod.Put, "/api/admin/materials/0", new { name = "X" }))["success"]);
            Assert.False((bool)(await api.Json("Admin", HttpMethod.Delete, "/api/admin/technicians/0"))["success"]);
            Assert.False((bool)(await api.Json("Admin", HttpMethod.Post, "/api/admin/technicians", new { id = 1, name = "X" }))["success"]);
        }

        [Fact]
        public async Task AdminKeepsTechniciansAndFindsThemByAccountAndEmail()
        {
            // The type values 0 and 1 are passed through as they stand.
            var created = await api.Json("Admin", HttpMethod.Post, "/api/admin/technicians", new { name = "Rui Canalizador", rate = 9.5m, type = 0 });
            var second = await api.Json("Admin", HttpMethod.Post, "/api/admin/technicians", new { name = "Ana Pintora", rate = 12m, type = 1 });
            int id = (int)created["relatedData"], secondId = (int)second["relatedData"];

            Assert.True((bool)(await api.Json("Admin", HttpMethod.Put, $"/api/admin/technicians/{id}", new { name = "Rui Canalizador", rate = 10m, type = 0 }))["success"]);
            Assert.Equal(10m, (decimal)(await api.Get("Admin", $"/api/admin/technicians/{id}"))["rate"]);
            Assert.True((bool)(await api.Json("Admin", HttpMethod.Delete, $"/api/admin/technicians/{secondId}"))["success"]);
            var list = await api.Get("Admin", "/api/admin/technicians");
            Assert.Contains(list, x => (int)x["id"] == id);
            // The deleted technician no longer appears in the list.
            Assert.DoesNotContain(list, x => (int)x["id"] == secondId);

            // The account id is read from the Users table, because only the user name is known
            // here.
            var userId = api.Db(c => c.Users.Single(x => x.UserName == ApiFixture.Technician).Id);
            var byUser = await api.Get("Admin", $"/api/admin/technicians/userId/{userId}");
            Assert.True((bool)byUser["success"]);
            // The seeded technician account is linked to technician 1.
            Assert.Equal(1, (int)byUser["technician"]["id"]);
            // An unknown account id gives success false rather than an error status.
            Assert.False((bool)(await api.Get("Admin", "/api/admin/technicians/userId/nobody"))["success"]);

            Assert.Equal("electricist@technicians.example", (string)(await api.Get("Admin", "/api/admin/technicians/1/email"))["email"]);
            // A technician created without an account has no email, so the lookup answers success
            // false.
            var noAccount = await api.Get("Admin", $"/api/admin/technicians/{id}/email");
            Assert.False((bool)noAccount["success"]);
        }

        [Fact]
        public async Task AnyUserReadsTechniciansAndOnlyTheReadRoutesAnswer()
        {
            var list = await api.Get(ApiFixture.Technician, "/api/technicians");
            Assert.Contains(list, x => (string)x["name"] == "Zé Trolha");
            // Technician 1's name equals the technician user name.
            Assert.Equal(ApiFixture.Technician, (string)(await api.Get(ApiFixture.Technician, "/api/technicians/1"))["name"]);

            var userId = api.Db(c => c.Users.Single(x => x.UserName == ApiFixture.Technician).Id);
            var mine = await api.Get(ApiFixture.Technician, $"/api/technicians/userId/{userId}");
            // The reply says whether the account has a technician record and, if it does, includes
            // that record.
            Assert.True((bool)mine["isTechnician"]);
            Assert.Equal(1, (int)mine["technician"]["id"]);

            // A user with no technician record.
            var adminId = api.Db(c => c.Users.Single(x => x.UserName == "Admin").Id);
            var admin = await api.Get(ApiFixture.Technician, $"/api/technicians/userId/{adminId}");
            Assert.False((bool)admin["isTechnician"]);
            // With no record, "technician" is JSON null rather than missing.
            Assert.Equal(JTokenType.Null, admin["technician"].Type);

            // Write methods on /api/technicians answer 405, so this route exists only for reads.
            foreach (var method in new[] { HttpMethod.Post, HttpMethod.Put, HttpMethod.Delete })
            {
                var response = await api.Send(ApiFixture.Technician, method, "/api/technicians", new { name = "X" });
                Assert.Equal(HttpStatusCode.MethodNotAllowed, response.StatusCode);
            }

            Assert.Equal(HttpStatusCode.MethodNotAllowed, (await api.Send(ApiFixture.Technician, HttpMethod.Delete, "/api/technicians/1")).StatusCode);
        }
    }
}
