/*
 * Serves admin-only endpoints for interventions on top of the generic CRUD base, adding filtered
 * listing, payment validation, invoicing and per-intervention reports. List either falls back to
 * the base listing or builds an IQueryable from the service and narrows it by a "context" query
 * parameter through FindByContext, FindByDelay, GetDelay and FindByDates before materialising it.
 * The validation, invoice and delete actions cast the inherited service to InterventionService,
 * while reports go through the separate report service and unit of work. Every action except Post
 * catches exceptions itself, logs them and answers 500 with the exception message.
 */
using VELTADEX.Maintenance.API.Helpers;
using VELTADEX.Maintenance.Entities.EntityModels;
using VELTADEX.Maintenance.API.Model;
using VELTADEX.Maintenance.API.Services;
using VELTADEX.Maintenance.API.Services.UnitsOfWork;
using VELTADEX.Maintenance.Entities;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace VELTADEX.Maintenance.API.Controllers
{
    [Route("api/admin/interventions")]
    [Authorize(AuthenticationSchemes = "Bearer", Policy = "AdminOnly")]
    public class AdminInterventionsController : BaseCRUDController<Intervention, InterventionHistoryEntityModel>
    {
        /// <summary>
        /// Used only by PostReport to create reports.
        /// </summary>
        private readonly InterventionReportService reportService;
        /// <summary>
        /// Used only by GetReports to list an intervention's reports.
        /// </summary>
        private readonly InterventionReportUnitOfWork reportUnitOfWork;
        /// <summary>
        /// Read by GetDelay to find the day threshold configured for a priority.
        /// </summary>
        private readonly MaintenancePriorityService priorityService;

        public AdminInterventionsController(InterventionService service, InterventionReportService reportService, InterventionReportUnitOfWork reportUnitOfWork, MaintenancePriorityService priorityService, UserManager<ApplicationUser> userManager, ILogger<AdminInterventionsController> logger)
            : base(service, userManager, logger)
        {
            this.reportService = reportService;
            this.reportUnitOfWork = reportUnitOfWork;
            this.priorityService = priorityService;
        }

        [HttpGet("")]
        public override IActionResult List()
        {
            try
            {
                var queryString = HttpContext.Request.Query;

                // Only a request with no parameters at all reaches the base listing; any
                // parameter, even an unknown one, takes the filtered path below with technician
                // left null.
                if (queryString.Count == 0)
                    return base.List();

                string technician = null;
                if (queryString.ContainsKey("technician"))
                    technician = (string)queryString["technician"];

                // The result stays a query until ToList below, so the context filters are composed
                // into it before anything is read.
                var model = service.List(technician);

                if (queryString.ContainsKey("context"))
                {
                    // StringValues converts to a comma-joined string, so a repeated context
                    // parameter matches no case and leaves the list unfiltered.
                    var context = queryString["context"];
                    model = FindByContext(context, queryString, model);
                }

                return Ok(model.ToList());
            }
            catch (Exception e)
            {
                logger.LogError(e, "Finding intervention");
                return StatusCode(500, e.Message);
            }
        }

        [HttpGet("{id}")]
        public override async Task<IActionResult> Get(int id)
        {
            try
            {
                var model = await service.GetAsync(id);
                return Ok(model);
            }
            catch (Exception e)
            {
                logger.LogError(e, "Fetching intervention");
                return StatusCode(500, e.Message);
            }
        }

        [HttpPost]
        public override async Task<IActionResult> Post([FromBody]Intervention model)
        {
            return await base.Post(model);
        }

        [HttpPut("{id}")]
        public override async Task<IActionResult> Put(int id, [FromBody]Intervention model)
        {
            try
            {
                // The route id wins over any id in the body.
                model.Id = id;
                var result = await service.UpdateAsync(model, UserId);
                return Ok(result);
            }
            catch (Exception e)
            {
                logger.LogError(e, "Updating intervention");
                return StatusCode(500, e.Message);
            }
        }

        [HttpDelete("{id}")]
        public override async Task<IActionResult> Delete(int id)
        {
            try
            {
                // The constructor always receives an InterventionService, so this cast does not
                // yield null.
                var result = await (service as InterventionService).DeleteAsync(id);
                return Ok(result);
            }
            catch (Exception e)
            {
                logger.LogError(e, "Deleting intervention");
                return StatusCode(500, e.Message);
            }
        }

        [HttpGet("{id}/validate")]
        public async Task<IActionResult> GetPay(int id)
        {
            try
            {
                var model = await (service as InterventionService).GetInterventionForValidationAsync(id, UserId);
                return Ok(model);
            }
            catch (Exception e)
            {
                logger.LogError(e, "Validating intervention");
                return StatusCode(500, e.Message);
            }
        }

        [HttpPost("{id}/validate")]
        public async Task<IActionResult> Pay([FromBody] InterventionValidationEntityModel model)
        {
            try
            {
                // Same call as PayExternal; the overload is picked by the model type, here the
                // internal validation model.
                var result = await (service as InterventionService).ValidatePayment(model, UserId);
                return Ok(result);
            }
            catch (Exception e)
            {
                logger.LogError(e, "Paying intervention");
                return StatusCode(500, e.Message);
            }
        }

        [HttpGet("{id}/validate/external")]
        public async Task<IActionResult> GetPayExternal(int id)
        {
            try
            {
                var model = await (service as InterventionService).GetExternalInterventionForValidationAsync(id, this.UserId);
                return Ok(model);
            }
            catch (Exception e)
            {
                logger.LogError(e, "Validating intervention");
                return StatusCode(500, e.Message);
            }
        }

        [HttpPost("{id}/validate/external")]
        public async Task<IActionResult> PayExternal([FromBody] InterventionExternalReportEntityModel model)
        {
            try
            {
                var result = await (service as InterventionService).ValidatePayment(model, UserId);
                return Ok(result);
            }
            catch (Exception e)
            {
                logger.LogError(e, "Paying external intervention");
                return StatusCode(500, e.Message);
            }
        }

        [HttpGet("{id}/invoice")]
        public async Task<IActionResult> GetInvoice(int id)
        {
            try
            {
                var model = await (service as InterventionService).GetInterventionForInvoiceAsync(id, UserId);
                return Ok(model);
            }
            catch (Exception e)
            {
                logger.LogError(e, "Invoicing intervention");
                return StatusCode(500, e.Message);
            }
        }

        [HttpPost("{intervention}/reports")]
        public async Task<IActionResult> PostReport(int intervention, [FromBody]InterventionReport model)
        {
            try
            {
                // The route value overrides any InterventionId sent in the body.
                model.InterventionId = intervention;
                var result = await reportService.CreateAsync(model);
                // On success the response carries the Id read back from the submitted model; a
                // failed result's message is returned as a 500.
                if (result.Success)
                    return Ok(model.Id);

                return StatusCode(500, result.Message);
            }
            catch (Exception e)
            {
                logger.LogError(e, "Creating intervention report");
                return StatusCode(500, e.Message);
            }
        }

        [HttpGet("{intervention}/reports")]
        public IActionResult GetReports(int intervention)
        {
            try
            {
                var model = reportUnitOfWork.List(intervention);
                return Ok(model);
            }
            catch (Exception e)
            {
                logger.LogError(e, "Fetching intervention report");
                return StatusCode(500, e.Message);
            }
        }


        private IQueryable<Intervention> FindByContext(string context, Microsoft.AspNetCore.Http.IQueryCollection queryString, IQueryable<Intervention> model)
        {
            // An unrecognised context returns the query unchanged rather than failing.
            switch (context)
            {
                case "delay":
                    return FindByDelay(queryString, model);

                case "report":
                    return FindByDates(queryString, model);

                default:
                    return model;
            }
        }

        private IQueryable<Intervention> FindByDelay(Microsoft.AspNetCore.Http.IQueryCollection queryString, IQueryable<Intervention> model)
        {
            // Relies on the enum ordering: only statuses numbered below Completed count as still
            // open.
            model = model.Where(x => x.StatusId < (int)AppEnums.EnumInterventionState.Completed);

            // Without a parseable priority, only the open-status filter applies.
            if (int.TryParse((string)queryString["priority"], out var priority))
            {
                model = model.Where(x => x.PriorityId == priority);
                // The delay is looked up once here, so the lambda below captures a plain number.
                var delay = GetDelay(priority);
                // Whole days only: with a delay of 3, an intervention created 3 days 5 hours ago
                // has Days = 3 and is kept, while one created 2 days 23 hours ago has Days = 2 and
                // is dropped.
                model = model.Where(x => (DateTime.Now - x.CreatedOn).Days >= delay);
            }

            return model;
        }

        /// <summary>
        /// Reads the "delay" key from the priority's JSON Options; an unknown priority, empty
        /// options or missing key gives 0, which keeps every open intervention of that priority.
        /// Malformed JSON or a non-numeric delay throws, and List turns that into a 500.
        /// </summary>
        private int GetDelay(int priorityId)
        {
            var priority = priorityService.List().FirstOrDefault(x => x.Id == priorityId);
            if (priority != null && !string.IsNullOrEmpty(priority.Options))
            {
                var options = JObject.Parse(priority.Options);
                if (options.TryGetValue("delay", out var delay))
                {
                    return delay.Value<int>();
                }
            }

            return 0;
        }

        private IQueryable<Intervention> FindByDates(Microsoft.AspNetCore.Http.IQueryCollection queryString, IQueryable<Intervention> model)
        {
            // Both bounds are inclusive, and each is skipped when absent or unparseable. An end
            // date with no time takes in the whole of that day.
            if (DateTime.TryParse((string)queryString["start"], out var start))
                model = model.Where(x => x.ValidatedOn >= start);

            if (DateTime.TryParse((string)queryString["end"], out var end))
            {
                // Computed outside the lambda so the query compares against a fixed value.
                var nextDay = end.AddDays(1);
                // A midnight end, whether typed as a bare date or with 00:00, becomes an exclusive
                // bound at the next midnight; any other time is an inclusive bound at that exact
                // moment, e.g. end at 14:30 keeps records validated up to and including 14:30.
                model = end == end.Date ? model.Where(x => x.ValidatedOn < nextDay) : model.Where(x => x.ValidatedOn <= end);
            }

            return model;
        }
    }
}
