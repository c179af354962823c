/*
 * Reads and writes intervention reports through the Entity Framework context, and restricts each
 * lookup to one technician's reports when a non-blank user id is given. The read methods build
 * no-tracking queries that include the intervention and its technician, log failures at Critical
 * level and rethrow them. Create and update go through Execute, which runs the change, saves the
 * context and turns any exception into a failed Result instead of throwing. GetDocumentsAsync
 * builds on GetAsync, so it has the same user filter and the same not-found behaviour.
 */
using VELTADEX.Maintenance.API.Helpers;
using VELTADEX.Maintenance.API.Model;
using VELTADEX.Maintenance.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace VELTADEX.Maintenance.API.Services
{
    /// <summary>
    /// Both generic arguments of the CRUD interface are the entity type, so callers pass and
    /// receive entities directly.
    /// </summary>
    public class InterventionReportService : ICRUDService<InterventionReport, InterventionReport>, IDisposable
    {
        private readonly ILogger logger;
        private readonly VELTADEXMaintenanceDbContext context;

        public InterventionReportService(VELTADEXMaintenanceDbContext dbContext, ILogger<InterventionReportService> logger)
        {
            this.context = dbContext;
            this.logger = logger;
        }

        public IQueryable<InterventionReport> List(string userId = null)
        {
            // Without a context an empty query is returned instead of throwing, so callers simply
            // see no reports.
            if (context == null)
                return new List<InterventionReport>().AsQueryable();

            try
            {
                // AsNoTracking means the returned entities are not tracked by the context, so
                // edits to them are not saved by a later SaveChangesAsync; UpdateAsync loads its
                // own tracked copy for that reason.
                var query = context.InterventionReports
                    .Include(x => x.Intervention.Technician)
                    .AsNoTracking();

                // Filter only the entities of the user logged
                if (!string.IsNullOrWhiteSpace(userId))
                {
                    // The user filter applies only when userId is
                    // non-blank; a null or whitespace userId returns every technician's reports.
                    query = query.Where(x => x.Intervention.Technician.ApplicationUserId == userId);
                }

                return query;
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Critical))
                {
                    logger.LogCritical(ex, ex.Message);
                }

                // Rethrown after logging so callers still see the failure; GetAsync and
                // GetCurrentReportAsync handle errors the same way.
                throw;
            }
        }

        public async Task<InterventionReport> GetAsync(int id, string userId = null)
        {
            if (context == null)
                return null;

            try
            {
                var query = context.InterventionReports
                    .Include(x => x.Intervention.Technician)
                    .AsNoTracking();

                // Filter only the entities of the user logged
                if (!string.IsNullOrWhiteSpace(userId))
                {
                    query = query.Where(x => x.Intervention.Technician.ApplicationUserId == userId);
                }

                // Returns null when no report has this Id and also when the report belongs to
                // another user's technician, so callers cannot tell the two cases apart.
                var model = await query.FirstOrDefaultAsync(x => x.Id == id);

                return model;
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Critical))
                {
                    logger.LogCritical(ex, ex.Message);
                }

                throw;
            }
        }

        public async Task<JObject> GetDocumentsAsync(int id, string category, string userId = null)
        {
            var entity = await GetAsync(id, userId);

            // A report that is missing or filtered out by the user check gives null here, not an
            // empty object.
            if (entity == null)
                return null;

            var type = entity.GetType();
            // The category is matched case-insensitively to a public instance property, so
            // "documents" reads Documents; a missing property, a null value or a non-string value
            // all fall back to "{}", which gives an empty JObject.
            var property = type.GetProperty(category, BindingFlags.Public | BindingFlags.IgnoreCase | BindingFlags.Instance);
            var jsonString = property?.GetValue(entity) as string;

            // JObject.Parse throws if the stored text is not a JSON object, and that exception is
            // not caught here.
            return JObject.Parse(jsonString ?? "{}");
        }

        public async Task<InterventionReport> GetCurrentReportAsync(int interventionId, string userId = null)
        {
            if (context == null)
                return null;

            try
            {
                var query = context.InterventionReports
                    .Include(x => x.Intervention.Technician)
                    .AsNoTracking();

                // Filter only the entities of the user logged
                if (!string.IsNullOrWhiteSpace(userId))
                {
                    query = query.Where(x => x.Intervention.Technician.ApplicationUserId == userId);
                }

                // Of the reports for one intervention, the one with the latest DateStart is
                // returned; for example, reports starting on the 3rd and on the 10th yield the one
                // from the 10th, and null comes back if none match.
                var model = await query.Where(x => x.InterventionId == interventionId)
                    .OrderByDescending(x => x.DateStart)
                    .FirstOrDefaultAsync();

                return model;
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Critical))
                {
                    logger.LogCritical(ex, ex.Message);
                }

                throw;
            }
        }

        public async Task<Result> CreateAsync(InterventionReport data, string userId = null)
        {
            // A positive Id means the report already exists, so creation is refused without
            // touching the database.
            if (data.Id > 0 || context == null)
                return new Result(false, "Argumentos inválidos");

            // Only these fields are copied into the new entity; the Id is left for the database to
            // assign.
            InterventionReportModel model = new InterventionReportModel
            {
                InterventionId = data.InterventionId,
                CreatedBy = data.CreatedBy,
                CreatedOn = data.CreatedOn,
                DateEnd = data.DateEnd,
                DateStart = data.DateStart,
                Observations = data.Observations,
                Duration = data.Duration,
                EstimatedDateEnd = data.EstimatedDateEnd,
                EstimatedDateStart = data.EstimatedDateStart,
                EstimatedDuration = data.EstimatedDuration
            };

            var result = await Execute(() =>
            {
                // Create the entry on the DB server
                context.InterventionReports.Add(model);
            });

            if (result.Success)
            {
                // Update the data with the assigned ID
                data.Id = model.Id;
            }

            return result;
        }

        public async Task<Result> UpdateAsync(InterventionReport data, string userId = null)
        {
            // An update needs an existing positive Id; zero or negative values are rejected before
            // any query runs.
            if (data.Id <= 0 || context == null)
                return new Result(false, "Argumentos inválidos");

            var result = await Execute(() =>
            {
                // This query tracks entities, unlike the read methods, so the assignments below
                // are detected and written by the save in Execute.
                var query = context.InterventionReports
                    .Include(x => x.Intervention.Technician)
                    .AsQueryable();

                // Filter only the entities of the user logged
                if (!string.IsNullOrWhiteSpace(userId))
                {
                    query = query.Where(x => x.Intervention.Technician.ApplicationUserId == userId);
                }

                // When no report matches the Id, or it belongs to another user, nothing changes
                // and the result is a failure.
                var model = query.FirstOrDefault(x => x.Id == data.Id);

                if (model != null)
                {
                    // InterventionId, CreatedBy and CreatedOn are not copied, so an update cannot
                    // move a report to another intervention or change its creation stamp.
                    model.DateEnd = data.DateEnd;
                    model.DateStart = data.DateStart;
                    model.Duration = data.Duration;
                    model.Observations = data.Observations;
                    model.EstimatedDateEnd = data.EstimatedDateEnd;
                    model.EstimatedDateStart = data.EstimatedDateStart;
                    model.EstimatedDuration = data.EstimatedDuration;
                    model.ModifiedBy = data.ModifiedBy;
                    model.ModifiedOn = data.ModifiedOn;
                    model.Documents = data.Documents;
                    model.Images = data.Images;
                }
                else
                {
                    // Execute catches this exception and returns it as a failed Result with this
                    // message, so no save happens.
                    throw new InvalidOperationException("Argumentos inválidos");
                }
            });

            return result;
        }


        public (IQueryable<InterventionReport>, int) Find(string commonholdId, int page = 1, int pageSize = 10, string[] sort = null, string search = null, string userId = null)
        {
            throw new NotImplementedException();
        }

        public Task<Result> DeleteAsync(int id, string userId = null)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        ///     Executes an operation
        /// </summary>
        /// <param name="action">Operation to execute</param>
        /// <returns>Returns a Result instance as a result of the operation</returns>
        private async Task<Result> Execute(Action action)
        {
            try
            {
                // The action runs before the save so that the entities it adds or changes are in
                // the context when SaveChangesAsync writes them; an exception from either step is
                // logged and returned as a failed Result with the exception's message, never
                // rethrown.
                action();

                await context.SaveChangesAsync();

                return new Result(true);
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Critical))
                {
                    logger.LogCritical(ex, ex.Message);
                }

                return new Result(false, ex.Message);
            }
        }

        /// <summary>
        /// The context is not disposed here, so its lifetime stays with whoever passed it to the
        /// constructor.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
