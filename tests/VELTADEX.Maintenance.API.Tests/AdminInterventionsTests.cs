/*
 * Drives the admin intervention routes end to end on the shared ApiFixture server. It covers
 * listing with its filters, create, read, update and delete, the rule on replacing a technician,
 * validation and payment of internal and external reports, and report listing. Each test seeds its
 * own interventions under distinct commonhold ids, so all of them can share one server and
 * database. FinishedIntervention builds a status-5 intervention through the technician routes. Pay
 * validates an intervention by posting back the validation model unchanged. Writes answer with a
 * success flag and relatedData; a missing record, or one in the wrong state, reads as 204
 * NoContent.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using Xunit;

namespace VELTADEX.Maintenance.API.Tests
{
    /// <summary>
    /// Joining the "api" collection hands in the one ApiFixture that ApiCollection defines, so the
    /// tests share its server and database and xUnit does not run them in parallel with each other.
    /// </summary>
    [Collection("api")]
    public class AdminInterventionsTests
    {
        private readonly ApiFixture api;

        public AdminInterventionsTests(ApiFixture api)
        {
            this.api = api;
        }

        /// <summary>
        /// Takes the id field of each element of a JSON array, so the membership checks ignore the
        /// rest of each listed intervention.
        /// </summary>
        private static int[] Ids(JToken list) => list.Select(x => (int)x["id"]).ToArray();

        /// <summary>
        /// Brings a new intervention of technician 1 to status 5 with a report saved through the
        /// technician routes: one listed and one unlisted material.
        /// </summary>
        private async Task<(int Intervention, int Report, int Material)> FinishedIntervention(string commonholdId)
        {
            // A new catalogue material is made for each commonhold id, which keeps names like
            // "Torneira PAY1" unique for the later assertions; relatedData carries the new
            // material id.
            var material = (int)(await api.Json("Admin", HttpMethod.Post, "/api/admin/materials", new { name = "Torneira " + commonholdId, defaultPrice = 20m, defaultCost = 12m }))["relatedData"];
            var id = await api.CreateIntervention(commonholdId);
            // Opens the report that the PUT below fills in.
            var report = await api.StartReport(id);
            // The route ends in 5, and the intervention reads as status 5 afterwards. The saved
            // report declares 90 minutes and holds 2 of the new material plus 3 of an unlisted
            // "Vedante" at 0.75 each.
            var saved = await api.Send(ApiFixture.Technician, HttpMethod.Put, $"/api/interventions/{id}/reports/{report}/5", ApiFixture.Form(ApiFixture.Report(
                id,
                new[] { new { materialId = material, quantity = 2m } },
                new[] { new { name = "Vedante", quantity = 3m, unitCost = 0.75m } })));
            Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
            // Returns the ids that the tests need to find this report and material again in later
            // models.
            return (id, report, material);
        }

        [Fact]
        public async Task ListIsPlainByTechnicianByDelayAndByValidationDates()
        {
            // Defaults: status 2, technician 1, priority 3, created now.
            var assigned = await api.CreateIntervention("LIST1");
            // Unassigned, status 1, priority 4 and created ten days ago: this is the one expected
            // to count as delayed.
            var unassigned = await api.CreateIntervention("LIST2", statusId: 1, technicianId: null, priorityId: 4, createdOn: DateTime.Now.AddDays(-10));
            // Same as the previous one but created now, so it falls inside the delay window.
            var recent = await api.CreateIntervention("LIST3", statusId: 1, technicianId: null, priorityId: 4);
            // Sets a delay of 3 in the Options JSON of priority 4. With it, the ten-day-old
            // intervention is past the delay and the one created now is not.
            api.Db(c => c.Database.ExecuteSqlRaw("UPDATE \"MaintenancePriorities\" SET \"Options\" = '{{ \"color\": \"orange\", \"delay\": 3}}' WHERE \"Id\" = 4"));

            // Without a query the list holds assigned and unassigned interventions alike.
            var all = Ids(await api.Get("Admin", "/api/admin/interventions"));
            Assert.Contains(assigned, all);
            Assert.Contains(unassigned, all);

            // The technician filter takes the sign-in account's user id, not the technician's
            // numeric id, so the id is looked up by user name.
            var userId = api.Db(c => c.Users.Single(x => x.UserName == ApiFixture.Technician).Id);
            var mine = Ids(await api.Get("Admin", $"/api/admin/interventions?technician={userId}"));
            Assert.Contains(assigned, mine);
            Assert.DoesNotContain(unassigned, mine);

            // The delay context with priority 4 keeps only interventions of that priority that are
            // past its delay. The assigned one has priority 3 and is left out.
            var delayed = Ids(await api.Get("Admin", "/api/admin/interventions?context=delay&priority=4"));
            Assert.Contains(unassigned, delayed);
            Assert.DoesNotContain(recent, delayed);
            Assert.DoesNotContain(assigned, delayed);

            // An unparseable priority keeps every open intervention.
            var open = Ids(await api.Get("Admin", "/api/admin/interventions?context=delay&priority=x"));
            Assert.Contains(recent, open);
            Assert.Contains(assigned, open);

            // Paying sets the validation date to today, which the report context then selects with
            // start and end both set to today.
            var (paid, _, _) = await FinishedIntervention("LIST4");
            await Pay(paid);
            // Date-only text in yyyy-MM-dd, the form the report context's start and end bounds
            // take.
            var today = DateTime.Today.ToString("yyyy-MM-dd");
            var validated = Ids(await api.Get("Admin", $"/api/admin/interventions?context=report&start={today}&end={today}"));
            Assert.Contains(paid, validated);
            Assert.DoesNotContain(assigned, validated);
            // An end bound long before any validation gives an empty array.
            Assert.Empty(await api.Get("Admin", "/api/admin/interventions?context=report&end=2000-01-01"));
        }

        [Fact]
        public async Task InterventionsAreCreatedReadUpdatedAndDeleted()
        {
            // Created unassigned in status 1, so the update below can assign technician 1.
            var id = await api.CreateIntervention("CRUD1", statusId: 1, technicianId: null);
            Assert.Equal("CRUD1", (string)(await api.Get("Admin", $"/api/admin/interventions/{id}"))["commonholdId"]);

            // Assigns technician 1 and moves the intervention to priority 5 and status 2; the read
            // that follows checks the stored values.
            var updated = await api.Json("Admin", HttpMethod.Put, $"/api/admin/interventions/{id}", new { commonholdId = "CRUD1", initialObservations = "Assigned", priorityId = 5, statusId = 2, technicianId = 1 });
            Assert.True((bool)updated["success"]);
            var read = await api.Get("Admin", $"/api/admin/interventions/{id}");
            Assert.Equal(1, (int)read["technicianId"]);
            Assert.Equal(5, (int)read["priorityId"]);

            Assert.True((bool)(await api.Json("Admin", HttpMethod.Delete, $"/api/admin/interventions/{id}"))["success"]);
            // Once deleted, the read answers 204 rather than an error. An update of the missing id
            // still answers 200 (Json asserts it) but with success false.
            Assert.Equal(HttpStatusCode.NoContent, (await api.Send("Admin", HttpMethod.Get, $"/api/admin/interventions/{id}")).StatusCode);
            var gone = await api.Json("Admin", HttpMethod.Put, $"/api/admin/interventions/{id}", new { commonholdId = "CRUD1", priorityId = 5, statusId = 2 });
            Assert.False((bool)gone["success"]);
        }

        [Fact]
        public async Task TechnicianCannotBeReplacedOnceTheWorkStarted()
        {
            // The rule of InterventionService.UpdateAsync, through the technician's own route.
            var id = await api.CreateIntervention("SWAP1");
            // In status 2 the technician's own route may hand the intervention over to technician
            // 2, and the admin read confirms the change.
            var handedOver = await api.Json(ApiFixture.Technician, HttpMethod.Put, $"/api/interventions/{id}", new { commonholdId = "SWAP1", initialObservations = "x", priorityId = 3, statusId = 2, technicianId = 2 });
            Assert.True((bool)handedOver["success"]);
            Assert.Equal(2, (int)(await api.Get("Admin", $"/api/admin/interventions/{id}"))["technicianId"]);

            // Status 3 counts as started work: the same hand-over is refused with success false
            // and technician 1 stays.
            var started = await api.CreateIntervention("SWAP2", statusId: 3);
            var refused = await api.Json(ApiFixture.Technician, HttpMethod.Put, $"/api/interventions/{started}", new { commonholdId = "SWAP2", initialObservations = "x", priorityId = 3, statusId = 3, technicianId = 2 });
            Assert.False((bool)refused["success"]);
            Assert.Equal(1, (int)(await api.Get("Admin", $"/api/admin/interventions/{started}"))["technicianId"]);
        }

        /// <summary>
        /// Gets the validation model and posts it back unchanged, which pays the intervention with
        /// no edits and stamps its validation date.
        /// </summary>
        private async Task Pay(int id)
        {
            var model = (JObject)await api.Get("Admin", $"/api/admin/interventions/{id}/validate");
            Assert.True((bool)(await api.Json("Admin", HttpMethod.Post, $"/api/admin/interventions/{id}/validate", model))["success"]);
        }

        [Fact]
        public async Task ValidationReadsAFinishedInterventionAndPaysItWithEdits()
        {
            var (id, report, material) = await FinishedIntervention("PAY1");
            var model = (JObject)await api.Get("Admin", $"/api/admin/interventions/{id}/validate");
            // The validation model lists the intervention's reports; the one saved by
            // FinishedIntervention is picked by its id.
            var reportModel = model["reports"].Single(x => (int)x["id"] == report);
            // Listed materials come back with their catalogue name, and the unlisted line's price
            // is the unitCost it was sent with, 0.75.
            Assert.Equal("Torneira PAY1", (string)reportModel["materials"][0]["name"]);
            Assert.Equal(0.75m, (decimal)reportModel["unlistedMaterials"][0]["price"]);

            // Edits before posting: 15 extra minutes with a note, one more unit of the material as
            // an adjustment, the report's listed quantity raised from 2 to 4, and new
            // observations.
            model["timeAdjustment"] = 15;
            model["paymentObservations"] = "Mais 15 minutos";
            model["materialAdjustments"] = JArray.FromObject(new[] { new { materialId = material, quantity = 1m } });
            reportModel["materials"][0]["quantity"] = 4m;
            reportModel["observations"] = "Revisto";
            Assert.True((bool)(await api.Json("Admin", HttpMethod.Post, $"/api/admin/interventions/{id}/validate", model))["success"]);

            var paid = await api.Get("Admin", $"/api/admin/interventions/{id}");
            // Payment sets status 6 and a validation date. After that the validate route answers
            // 204, as it does for any intervention not waiting for validation.
            Assert.Equal(6, (int)paid["statusId"]);
            Assert.NotEqual(JTokenType.Null, paid["validatedOn"].Type);
            Assert.Equal(HttpStatusCode.NoContent, (await api.Send("Admin", HttpMethod.Get, $"/api/admin/interventions/{id}/validate")).StatusCode);

            // The invoice repeats the 4.78 rate set at creation, the report's 90 declared minutes
            // and the 15-minute adjustment as margin. Materials are separate lines: the adjustment
            // (1 at 20), the edited report line (4 at 20) and the unlisted line (3 at 0.75). The
            // unit price 20 is the material's defaultPrice.
            var invoice = await api.Get("Admin", $"/api/admin/interventions/{id}/invoice");
            Assert.Equal(4.78m, (decimal)invoice["technicianRate"]);
            Assert.Equal(90, (int)invoice["timeDeclared"]);
            Assert.Equal(15, (int)invoice["timeMargin"]);
            Assert.Contains("Revisto", (string)invoice["technicianObservations"]);
            var lines = invoice["materials"].Select(x => ((string)x["name"], (decimal)x["quantity"], (decimal)x["unitPrice"])).ToList();
            Assert.Contains(("Torneira PAY1", 1m, 20m), lines);
            Assert.Contains(("Torneira PAY1", 4m, 20m), lines);
            Assert.Contains(("Vedante", 3m, 0.75m), lines);
        }

        [Fact]
        public async Task ValidationAndInvoiceNeedTheRightStatusAndAFailedPaymentRollsBack()
        {
            // In status 2 the work is not finished, so both the validation route and the invoice
            // route answer 204.
            var open = await api.CreateIntervention("PAY2");
            Assert.Equal(HttpStatusCode.NoContent, (await api.Send("Admin", HttpMethod.Get, $"/api/admin/interventions/{open}/validate")).StatusCode);
            Assert.Equal(HttpStatusCode.NoContent, (await api.Send("Admin", HttpMethod.Get, $"/api/admin/interventions/{open}/invoice")).StatusCode);

            var (id, _, _) = await FinishedIntervention("PAY3");
            var model = (JObject)await api.Get("Admin", $"/api/admin/interventions/{id}/validate");
            // A valid 30-minute adjustment is sent together with a material adjustment on an id
            // that does not exist. The payment fails, and the reads below show that the 30 minutes
            // were not kept and the status stayed at 5: the whole payment is undone together.
            model["timeAdjustment"] = 30;
            model["materialAdjustments"] = JArray.FromObject(new[] { new { materialId = 999999, quantity = 1m } });
            var failed = await api.Json("Admin", HttpMethod.Post, $"/api/admin/interventions/{id}/validate", model);
            Assert.False((bool)failed["success"]);

            var kept = await api.Get("Admin", $"/api/admin/interventions/{id}/validate");
            Assert.Equal(0, (int)kept["timeAdjustment"]);
            Assert.Equal(5, (int)(await api.Get("Admin", $"/api/admin/interventions/{id}"))["statusId"]);
        }

        [Fact]
        public async Task ExternalReportIsReadAndPaid()
        {
            // Inserts a Commonholds row for EXT1; if the row exists already, nothing happens.
            api.AddCommonhold("EXT1");
            var id = await api.CreateIntervention("EXT1");
            // Files an external report as a multipart form: the JSON model with one material and
            // one service, plus a two-byte file in the documents field.
            var filed = await api.Send(ApiFixture.Technician, HttpMethod.Post, $"/api/interventions/{id}/externalreports", ApiFixture.Form(
                new { interventionId = id, dateStart = DateTime.Today, observations = "Empresa externa", materials = new[] { new { description = "Tubo", value = 12.5m } }, services = new[] { new { description = "Mao de obra", value = 80m } } },
                ("documents", "fatura.txt", new byte[] { 65, 66 })));
            Assert.Equal(HttpStatusCode.OK, filed.StatusCode);

            // The external validation model carries the report id and the report's materials and
            // services with their descriptions and values.
            var model = (JObject)await api.Get("Admin", $"/api/admin/interventions/{id}/validate/external");
            Assert.Equal("Tubo", (string)model["materials"][0]["description"]);
            Assert.Equal(80m, (decimal)model["services"][0]["value"]);
            // Edits: new observations, the material's value changed from 12.5 to 13, and a new
            // service with id 0 tied to the report's id.
            model["observations"] = "Validado";
            model["materials"][0]["value"] = 13m;
            ((JArray)model["services"]).Add(JObject.FromObject(new { id = 0, interventionExternalReportId = (int)model["id"], description = "Deslocacao", value = 10m }));
            Assert.True((bool)(await api.Json("Admin", HttpMethod.Post, $"/api/admin/interventions/{id}/validate/external", model))["success"]);

            // After payment the status is 6, and the database holds the edited value, both
            // services (the one filed and the one added) and the new observations.
            Assert.Equal(6, (int)(await api.Get("Admin", $"/api/admin/interventions/{id}"))["statusId"]);
            Assert.Equal(13m, api.Db(c => c.InterventionExternalMaterials.Single(x => x.InterventionExternalReportId == (int)model["id"]).Value));
            Assert.Equal(2, api.Db(c => c.InterventionExternalServices.Count(x => x.InterventionExternalReportId == (int)model["id"])));
            Assert.Equal("Validado", api.Db(c => c.InterventionExternalReports.Single(x => x.InterventionId == id).Observations));
        }

        [Fact]
        public async Task AdminAddsReportsAndListsThemWithMaterials()
        {
            var (id, report, _) = await FinishedIntervention("REP1");
            // Adds a report through the admin route with observations, 30 minutes and a start
            // time; the body is the bare new id.
            var added = await api.Json("Admin", HttpMethod.Post, $"/api/admin/interventions/{id}/reports", new { observations = "Visita", duration = 30, dateStart = DateTime.Now });
            var reports = await api.Get("Admin", $"/api/admin/interventions/{id}/reports");
            // Sorting the listed ids makes list order irrelevant; the expected array assumes the
            // finished report got the lower id because it was made first.
            Assert.Equal(new[] { report, (int)added }, reports.Select(x => (int)x["id"]).OrderBy(x => x).ToArray());
            var saved = reports.Single(x => (int)x["id"] == report);
            // Listed materials appear with their catalogue name; the unlisted one shows its name
            // under description.
            Assert.Equal("Torneira REP1", (string)saved["materials"][0]["name"]);
            Assert.Equal("Vedante", (string)saved["unlistedMaterials"][0]["description"]);
            // Adding a report to an intervention that does not exist answers 500, so Send is used
            // here, since Json would assert 200.
            Assert.Equal(HttpStatusCode.InternalServerError, (await api.Send("Admin", HttpMethod.Post, "/api/admin/interventions/999999/reports", new { observations = "x" })).StatusCode);
        }
    }
}
