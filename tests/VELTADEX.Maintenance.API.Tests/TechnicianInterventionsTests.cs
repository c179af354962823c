/*
 * Drives the intervention and report workflow as the technician user. It covers ownership filters,
 * intervention create/update/delete, paging, search and sort in Find, the rules for starting and
 * saving reports, and external reports. Statuses are used by number: a save sets the intervention
 * to the status in the route, for example 3, 4 or 5, and a start moves the intervention to 3. The
 * tests depend on ApiFixture.CreateIntervention giving interventions that the technician can start
 * unless a status or another technician is passed. Materials are created through the admin route
 * by the Material helper.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace VELTADEX.Maintenance.API.Tests
{
    [Collection("api")]
    public class TechnicianInterventionsTests
    {
        private readonly ApiFixture api;

        public TechnicianInterventionsTests(ApiFixture api)
        {
            this.api = api;
        }

        /// <summary>
        /// Creates a material as the admin and returns its new id from "relatedData".
        /// </summary>
        private async Task<int> Material(string name) =>
            (int)(await api.Json("Admin", HttpMethod.Post, "/api/admin/materials", new { name, defaultPrice = 2m, defaultCost = 1m }))["relatedData"];

        [Fact]
        public async Task TechnicianSeesAndChangesOnlyTheirOwnInterventions()
        {
            var mine = await api.CreateIntervention("OWN1");
            // This intervention belongs to technician 2, so the signed-in technician must not see
            // or change it.
            var others = await api.CreateIntervention("OWN2", technicianId: 2);

            var list = await api.Get(ApiFixture.Technician, "/api/interventions");
            Assert.Contains(list, x => (int)x["id"] == mine && (string)x["commonholdId"] == "OWN1");
            Assert.DoesNotContain(list, x => (int)x["id"] == others);

            // Another technician's intervention reads as 204, refuses an update with success
            // false, and answers 204 when asked to start a report.
            Assert.Equal(HttpStatusCode.NoContent, (await api.Send(ApiFixture.Technician, HttpMethod.Get, $"/api/interventions/{others}")).StatusCode);
            var refused = await api.Json(ApiFixture.Technician, HttpMethod.Put, $"/api/interventions/{others}", new { commonholdId = "OWN2", initialObservations = "mine now", priorityId = 1, statusId = 2, technicianId = 1 });
            Assert.False((bool)refused["success"]);
            Assert.Equal(HttpStatusCode.NoContent, (await api.Send(ApiFixture.Technician, HttpMethod.Post, $"/api/interventions/{others}/reports")).StatusCode);
        }

        [Fact]
        public async Task TechnicianCreatesReadsUpdatesAndDeletesInterventions()
        {
            var created = await api.Json(ApiFixture.Technician, HttpMethod.Post, "/api/interventions", new { commonholdId = "TEC1", initialObservations = "Porta", priorityId = 2, statusId = 2, technicianId = 1, createdOn = DateTime.Now });
            var id = (int)created["relatedData"];
            Assert.True((bool)(await api.Json(ApiFixture.Technician, HttpMethod.Put, $"/api/interventions/{id}", new { commonholdId = "TEC1", initialObservations = "Porta da entrada", priorityId = 3, statusId = 2, technicianId = 1 }))["success"]);

            var read = await api.Get(ApiFixture.Technician, $"/api/interventions/{id}");
            Assert.Equal("Porta da entrada", (string)read["initialObservations"]);
            // "currentReportId" is null until a report is started; afterwards it holds that
            // report's id.
            Assert.Equal(JTokenType.Null, read["currentReportId"].Type);
            var report = await api.StartReport(id);
            Assert.Equal(report, (int)(await api.Get(ApiFixture.Technician, $"/api/interventions/{id}"))["currentReportId"]);

            Assert.True((bool)(await api.Json(ApiFixture.Technician, HttpMethod.Delete, $"/api/interventions/{id}"))["success"]);
            // After the delete, a read answers 204 as for any unknown id.
            Assert.Equal(HttpStatusCode.NoContent, (await api.Send(ApiFixture.Technician, HttpMethod.Get, $"/api/interventions/{id}")).StatusCode);
        }

        [Fact]
        public async Task FindPagesSearchesAndSortsTheCommonholdHistory()
        {
            // The full guid makes this commonhold's history hold only these three interventions.
            var hold = "HIST" + Guid.NewGuid().ToString("N");
            var ids = new[] { await api.CreateIntervention(hold), await api.CreateIntervention(hold), await api.CreateIntervention(hold) };
            foreach (var id in ids)
            {
                // Each intervention gets a started report, so all three are pending until one is
                // saved as finished.
                await api.Json(ApiFixture.Technician, HttpMethod.Post, $"/api/interventions/{id}/reports");
            }

            // The first intervention's report is saved in status 5 through its currentReportId,
            // which closes it.
            var done = await api.Send(ApiFixture.Technician, HttpMethod.Put, $"/api/interventions/{ids[0]}/reports/{(int)(await api.Get(ApiFixture.Technician, $"/api/interventions/{ids[0]}"))["currentReportId"]}/5", ApiFixture.Form(ApiFixture.Report(ids[0], new object[0])));
            Assert.Equal(HttpStatusCode.OK, done.StatusCode);

            // Three items with pageSize 2 give pageCount 2. The default order here is newest first
            // (ids[2], ids[1]), so page 2 holds only ids[0].
            var page = await api.Get(ApiFixture.Technician, $"/api/interventions/Find?commonholdId={hold}&includePending=true&pageSize=2&page=2");
            Assert.Equal(3, (int)page["totalItems"]);
            Assert.Equal(2, (int)page["pageCount"]);
            Assert.Equal(new[] { ids[0] }, page["items"].Select(x => (int)x["id"]).ToArray());

            // %2B is an encoded "+"; left raw it would decode to a space. "+id" sorts ascending,
            // giving the creation order.
            var sorted = await api.Get(ApiFixture.Technician, $"/api/interventions/Find?commonholdId={hold}&includePending=true&sort=%2Bid");
            Assert.Equal(ids, sorted["items"].Select(x => (int)x["id"]).ToArray());

            // The words are matched together: "iniciado" fits only the two still-started
            // interventions, and the text of the current year and month fits all three. Together
            // they leave ids[2] and ids[1] in the default order.
            var search = await api.Get(ApiFixture.Technician, $"/api/interventions/Find?commonholdId={hold}&includePending=true&search=iniciado%20{DateTime.Today:yyyy-MM}");
            Assert.Equal(new[] { ids[2], ids[1] }, search["items"].Select(x => (int)x["id"]).ToArray());

            // Pending interventions are left out before paging and counting.
            var closed = await api.Get(ApiFixture.Technician, $"/api/interventions/Find?commonholdId={hold}&pageSize=1");
            // Only the finished intervention remains. totalItems counts 1, not 3.
            Assert.Equal(new[] { ids[0] }, closed["items"].Select(x => (int)x["id"]).ToArray());
            Assert.Equal(1, (int)closed["totalItems"]);
            Assert.Equal("Finalizado", (string)closed["items"][0]["status"]);
        }

        [Fact]
        public async Task ReportStartsOnlyInStatusTwoOrFourAndResumesTheSuspendedOne()
        {
            var received = await api.CreateIntervention("START1", statusId: 1);
            // An intervention in status 1 cannot start a report.
            Assert.Equal(HttpStatusCode.Forbidden, (await api.Send(ApiFixture.Technician, HttpMethod.Post, $"/api/interventions/{received}/reports")).StatusCode);

            var hold = "START" + Guid.NewGuid().ToString("N");
            var first = await api.CreateIntervention(hold);
            var second = await api.CreateIntervention(hold);
            // The pending count is taken before the start and leaves out the intervention being
            // started. In a fresh commonhold the first start sees 0 and the next sees 1.
            Assert.Equal(0, (int)(await api.Json(ApiFixture.Technician, HttpMethod.Post, $"/api/interventions/{second}/reports"))["pendingInterventions"]);
            var started = await api.Json(ApiFixture.Technician, HttpMethod.Post, $"/api/interventions/{first}/reports");
            Assert.Equal(1, (int)started["pendingInterventions"]);
            Assert.Equal(3, (int)(await api.Get(ApiFixture.Technician, $"/api/interventions/{first}"))["statusId"]);
            // Once started, the intervention is in status 3, so a second start is refused.
            Assert.Equal(HttpStatusCode.Forbidden, (await api.Send(ApiFixture.Technician, HttpMethod.Post, $"/api/interventions/{first}/reports")).StatusCode);

            // Saving in status 4 suspends it; starting again resumes the same report.
            var suspended = await api.Send(ApiFixture.Technician, HttpMethod.Put, $"/api/interventions/{first}/reports/{(int)started["reportId"]}/4", ApiFixture.Form(ApiFixture.Report(first, new object[0])));
            Assert.Equal(HttpStatusCode.OK, suspended.StatusCode);
            var resumed = await api.Json(ApiFixture.Technician, HttpMethod.Post, $"/api/interventions/{first}/reports");
            // Resuming hands back the same report id rather than creating a new report.
            Assert.Equal((int)started["reportId"], (int)resumed["reportId"]);

            // The count takes in every intervention of the commonhold, not only the first ten.
            var busy = "BUSY" + Guid.NewGuid().ToString("N");
            for (var i = 0; i < 11; i++)
            {
                await api.StartReport(await api.CreateIntervention(busy));
            }
            var twelfth = await api.Json(ApiFixture.Technician, HttpMethod.Post, $"/api/interventions/{await api.CreateIntervention(busy)}/reports");
            // With 11 reports already started, the twelfth start sees 11, so the count is not
            // capped at ten.
            Assert.Equal(11, (int)twelfth["pendingInterventions"]);
        }

        [Fact]
        public async Task SavingAReportReplacesItsMaterialsAndSetsTheStatus()
        {
            int cable = await Material("Cabo"), tap = await Material("Torneira");
            var id = await api.CreateIntervention("SAVE1");
            var other = await api.CreateIntervention("SAVE1");
            // This report on another intervention of the same commonhold gets cable 7. The later
            // check shows that saving one report does not touch another report's materials.
            var otherReport = await api.StartReport(other);
            var otherSaved = await api.Send(ApiFixture.Technician, HttpMethod.Put, $"/api/interventions/{other}/reports/{otherReport}/3", ApiFixture.Form(ApiFixture.Report(other, new[] { new { materialId = cable, quantity = 7m } })));
            Assert.Equal(HttpStatusCode.OK, otherSaved.StatusCode);

            var report = await api.StartReport(id);
            // An unlisted material has a name and unit cost instead of a material id.
            var unlisted = new[] { new { name = "Vedante", quantity = 3m, unitCost = 0.75m } };
            var first = await api.Send(ApiFixture.Technician, HttpMethod.Put, $"/api/interventions/{id}/reports/{report}/3", ApiFixture.Form(ApiFixture.Report(id, new[] { new { materialId = cable, quantity = 2.5m }, new { materialId = tap, quantity = 1m } }, unlisted)));
            Assert.Equal(HttpStatusCode.OK, first.StatusCode);
            // The second save, in status 5, replaces the materials rather than appending to them.
            // Cable becomes 4, not 2.5 plus 4.
            var second = await api.Send(ApiFixture.Technician, HttpMethod.Put, $"/api/interventions/{id}/reports/{report}/5", ApiFixture.Form(ApiFixture.Report(id, new[] { new { materialId = cable, quantity = 4m }, new { materialId = tap, quantity = 1m } }, unlisted)));
            Assert.Equal(HttpStatusCode.OK, second.StatusCode);

            var read = await api.Get(ApiFixture.Technician, $"/api/interventions/{id}/reports/{report}");
            // The pairs are sorted by material id, so the check does not depend on the order the
            // server returns.
            Assert.Equal(new[] { (cable, 4m), (tap, 1m) }, read["materials"].Select(x => ((int)x["materialId"], (decimal)x["quantity"])).OrderBy(x => x.Item1).ToArray());
            Assert.Equal(("Vedante", 3m, 0.75m), ((string)read["unlistedMaterials"].Single()["name"], (decimal)read["unlistedMaterials"][0]["quantity"], (decimal)read["unlistedMaterials"][0]["unitCost"]));
            // The end date comes back as text of 19 characters, a date and a time separated by a
            // space, with the time 10:30:00.
            Assert.Equal("2026-01-01 10:30:00".Length, ((string)read["dateEnd"]).Length);
            Assert.EndsWith("10:30:00", (string)read["dateEnd"]);

            var intervention = await api.Get(ApiFixture.Technician, $"/api/interventions/{id}");
            Assert.Equal(5, (int)intervention["statusId"]);
            // Saving in status 5 sets both the intervention status and "fullSweep".
            Assert.True((bool)intervention["fullSweep"]);

            // The other report keeps its own materials.
            var kept = await api.Get(ApiFixture.Technician, $"/api/interventions/{other}/reports/{otherReport}");
            Assert.Equal(7m, (decimal)kept["materials"].Single()["quantity"]);

            var reports = await api.Get(ApiFixture.Technician, $"/api/interventions/{id}/reports");
            // Single also proves that the two saves updated the one report instead of adding a
            // second.
            Assert.Equal(90, (int)reports.Single()["duration"]);
        }

        [Fact]
        public async Task SavingAReportKeepsTheRulesOnStatusAndIntervention()
        {
            var id = await api.CreateIntervention("SAVE2");
            var report = await api.StartReport(id);

            // The interventionId in the form differs from the route, so the save answers 400.
            var mismatch = await api.Send(ApiFixture.Technician, HttpMethod.Put, $"/api/interventions/{id}/reports/{report}/5", ApiFixture.Form(ApiFixture.Report(id + 1, new object[0])));
            Assert.Equal(HttpStatusCode.BadRequest, mismatch.StatusCode);

            var suspended = await api.Send(ApiFixture.Technician, HttpMethod.Put, $"/api/interventions/{id}/reports/{report}/4", ApiFixture.Form(ApiFixture.Report(id, new object[0])));
            Assert.Equal(HttpStatusCode.OK, suspended.StatusCode);
            // A suspended report cannot be saved back into status 3.
            var notClosing = await api.Send(ApiFixture.Technician, HttpMethod.Put, $"/api/interventions/{id}/reports/{report}/3", ApiFixture.Form(ApiFixture.Report(id, new object[0])));
            Assert.Equal(HttpStatusCode.Forbidden, notClosing.StatusCode);

            var assigned = await api.CreateIntervention("SAVE2");
            // A save on an intervention that never started a report is refused, even with a report
            // id that exists.
            var notStarted = await api.Send(ApiFixture.Technician, HttpMethod.Put, $"/api/interventions/{assigned}/reports/{report}/5", ApiFixture.Form(ApiFixture.Report(assigned, new object[0])));
            Assert.Equal(HttpStatusCode.Forbidden, notStarted.StatusCode);
            // An unknown report answers 404, unlike unknown interventions, which answer 204.
            Assert.Equal(HttpStatusCode.NotFound, (await api.Send(ApiFixture.Technician, HttpMethod.Get, $"/api/interventions/{id}/reports/999999")).StatusCode);
        }

        [Fact]
        public async Task ExternalReportIsFiledOnceInStatusTwoWithAFileAndRead()
        {
            api.AddCommonhold("EXT2");
            var id = await api.CreateIntervention("EXT2");
            var model = new
            {
                interventionId = id,
                dateStart = DateTime.Today,
                observations = "Empresa externa",
                materials = new[] { new { description = "Tubo", value = 12.5m }, new { description = "Cola", value = 3.2m } },
                services = new[] { new { description = "Mao de obra", value = 80m } }
            };
            // A form without any file part answers 400.
            var withoutFiles = await api.Send(ApiFixture.Technician, HttpMethod.Post, $"/api/interventions/{id}/externalreports", ApiFixture.Form(model));
            Assert.Equal(HttpStatusCode.BadRequest, withoutFiles.StatusCode);

            var filed = await api.Send(ApiFixture.Technician, HttpMethod.Post, $"/api/interventions/{id}/externalreports", ApiFixture.Form(model, ("images", "foto.png", ApiFixture.Png(20, 10))));
            Assert.Equal(HttpStatusCode.OK, filed.StatusCode);
            // Filing an external report moves the intervention to status 5.
            Assert.Equal(5, (int)(await api.Get(ApiFixture.Technician, $"/api/interventions/{id}"))["statusId"]);
            var again = await api.Send(ApiFixture.Technician, HttpMethod.Post, $"/api/interventions/{id}/externalreports", ApiFixture.Form(model, ("images", "foto.png", ApiFixture.Png(20, 10))));
            // The intervention is no longer in status 2, so a second filing is refused.
            Assert.Equal(HttpStatusCode.Forbidden, again.StatusCode);

            var list = await api.Get(ApiFixture.Technician, $"/api/interventions/{id}/externalreports");
            var reportId = (int)list.Single()["id"];
            var report = await api.Get(ApiFixture.Technician, $"/api/interventions/{id}/externalreports/{reportId}");
            Assert.Equal("Empresa externa", (string)report["observations"]);
            Assert.Equal(id, (int)report["interventionId"]);
            Assert.Equal(HttpStatusCode.NotFound, (await api.Send(ApiFixture.Technician, HttpMethod.Get, $"/api/interventions/{id}/externalreports/999999")).StatusCode);
            // The material values are stored as sent and sorted ascending here: 3.2 before 12.5.
            Assert.Equal(new[] { 3.2m, 12.5m }, api.Db(c => c.InterventionExternalMaterials.Where(x => x.InterventionExternalReportId == reportId).Select(x => x.Value).OrderBy(x => x).ToArray()));
            Assert.Equal(80m, api.Db(c => c.InterventionExternalServices.Single(x => x.InterventionExternalReportId == reportId).Value));
        }
    }
}
