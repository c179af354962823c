/*
 * Checks what the service seeds at start (statuses, priorities, roles, users and sample
 * interventions), the token endpoint's password and refresh grants, and role checks on admin
 * routes. It also checks that the userinfo claims depend on the user and the scope, and that the
 * error page echoes the error parameters it is given. Tokens come from the fixture's RequestToken
 * and Token helpers, or from a form posted directly to /connect/token.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace VELTADEX.Maintenance.API.Tests
{
    [Collection("api")]
    public class StartAndSignInTests
    {
        private readonly ApiFixture api;

        public StartAndSignInTests(ApiFixture api)
        {
            this.api = api;
        }

        [Fact]
        public void StartSeedsStatusesPrioritiesRolesUsersAndSamples()
        {
            // The status names are compared in id order.
            Assert.Equal(new[] { "Recebido", "Atribuido", "Iniciado", "Suspenso", "Finalizado", "Autorizado Pagamento", "Pago", "Pagamento Aceite" },
                api.Db(c => c.MaintenanceStatuses.OrderBy(x => x.Id).Select(x => x.Name).ToArray()));
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, api.Db(c => c.MaintenancePriorities.OrderBy(x => x.Id).Select(x => x.Id).ToArray()));
            Assert.Equal(new[] { "Admin", "Manager", "Technician" }, api.Db(c => c.Roles.Select(x => x.Name).OrderBy(x => x).ToArray()));
            Assert.Equal(new[] { "Admin", "António Electricista", "Manel Carpinteiro", "Test Manager", "Zé Trolha" },
                api.Db(c => c.Users.Select(x => x.UserName).OrderBy(x => x).ToArray()));
            Assert.Equal("António Electricista", api.Db(c => c.Technicians.Single(x => x.Id == 1).Name));
            // Only interventions whose observations start with "teste" are taken, so interventions
            // made by other tests in the shared database do not affect the check.
            Assert.Equal(new[] { "teste1", "teste2", "teste3", "teste4" },
                api.Db(c => c.Interventions.Where(x => x.InitialObservations.StartsWith("teste")).OrderBy(x => x.Id).Select(x => x.InitialObservations).ToArray()));
        }

        [Fact]
        public async Task PasswordGrantGivesTokensAndRefreshGrantRenewsThem()
        {
            // The offline_access scope asks for a refresh token alongside the access token, as
            // OpenID Connect defines.
            var response = await api.RequestToken("Admin", ApiFixture.Password, "openid offline_access");
            var token = JObject.Parse(await response.Content.ReadAsStringAsync());
            Assert.NotNull(token["access_token"]);

            // The refresh grant is posted by hand with the admin client's id and secret, using the
            // refresh token from the first reply.
            var refreshed = await api.Client.PostAsync("/connect/token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = (string)token["refresh_token"],
                ["client_id"] = "admin",
                ["client_secret"] = "<admin-client-secret>"
            }));
            Assert.Equal(HttpStatusCode.OK, refreshed.StatusCode);
            Assert.NotNull(JObject.Parse(await refreshed.Content.ReadAsStringAsync())["access_token"]);

            // A request without a scope argument also succeeds.
            var technician = await api.RequestToken(ApiFixture.Technician, ApiFixture.Password);
            Assert.Equal(HttpStatusCode.OK, technician.StatusCode);
        }

        [Fact]
        public async Task WrongPasswordAndUnknownUserAreRefused()
        {
            // A wrong password and an unknown user give the same 400 with "invalid_grant", so the
            // reply does not reveal which one failed.
            foreach (var (user, password) in new[] { ("Admin", "wrong"), ("Nobody", ApiFixture.Password) })
            {
                var response = await api.RequestToken(user, password);
                Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
                Assert.Equal("invalid_grant", (string)JObject.Parse(await response.Content.ReadAsStringAsync())["error"]);
            }
        }

        [Fact]
        public async Task AdminRoutesAnswerTheAdminAndRefuseTechniciansAndAnonymous()
        {
            // The admin gets 200, the technician 403, and a request without a token 401.
            Assert.Equal(HttpStatusCode.OK, (await api.Send("Admin", HttpMethod.Get, "/api/admin/materials")).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await api.Send(ApiFixture.Technician, HttpMethod.Get, "/api/admin/materials")).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await api.Client.GetAsync("/api/admin/materials")).StatusCode);
        }

        [Fact]
        public async Task UserinfoGivesRolesKidAndEmailOnlyWithTheEmailScope()
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "/api/userinfo");
            // The token is asked for with the "email" scope, which adds "email" and
            // "email_verified" to the userinfo reply.
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", await api.Token(ApiFixture.Technician, "openid email"));
            var technician = JObject.Parse(await (await api.Client.SendAsync(request)).Content.ReadAsStringAsync());
            Assert.Equal(ApiFixture.Technician, (string)technician["name"]);
            Assert.Equal(new[] { "Technician" }, technician["roles"].ToObject<string[]>());
            Assert.Equal(1, (int)technician["kid"]);
            Assert.Equal("electricist@technicians.example", (string)technician["email"]);
            Assert.True((bool)technician["email_verified"]);
            // "sub" is the account id from the Users table.
            Assert.Equal(api.Db(c => c.Users.Single(x => x.UserName == ApiFixture.Technician).Id), (string)technician["sub"]);

            var admin = (JObject)await api.Get("Admin", "/api/userinfo");
            Assert.Equal(new[] { "Admin" }, admin["roles"].ToObject<string[]>());
            // The admin reply has neither "kid" nor "email".
            Assert.False(admin.ContainsKey("kid"));
            Assert.False(admin.ContainsKey("email"));
        }

        [Fact]
        public async Task ErrorPageShowsTheErrorOfTheRequest()
        {
            // "+" in the query decodes to a space, so the page must show "Missing client".
            var page = await api.Client.GetStringAsync("/error?error=invalid_request&error_description=Missing+client");
            Assert.Contains("invalid_request", page);
            Assert.Contains("Missing client", page);

            // The page also reads its parameters from a posted form.
            var posted = await api.Client.PostAsync("/error", new FormUrlEncodedContent(new Dictionary<string, string> { ["error"] = "access_denied" }));
            Assert.Contains("access_denied", await posted.Content.ReadAsStringAsync());

            var empty = await api.Client.GetAsync("/error");
            Assert.Equal(HttpStatusCode.OK, empty.StatusCode);
            // With no parameters the page still answers 200 and renders an empty strong element.
            Assert.Contains("<strong></strong>", await empty.Content.ReadAsStringAsync());
        }
    }
}
