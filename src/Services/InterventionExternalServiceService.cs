/*
 * Reads, adds, edits and removes the outside-service rows (description and value) attached to an
 * intervention external report, with one EF Core context shared by all methods. Reads return
 * untracked queries that include the report's intervention and technician, so the owner filter can
 * reach the technician. Writes go through Execute, which runs one change step and then a single
 * SaveChangesAsync, and turns any exception into a failed Result. When a userId is given, new rows
 * are checked against their report's technician before saving, and edits or deletes only see rows
 * on that technician's reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VELTADEX.Maintenance.API.Helpers;
using VELTADEX.Maintenance.API.Model;
using VELTADEX.Maintenance.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace VELTADEX.Maintenance.API.Services
{
    /// <summary>
    /// Service for the outside-service entries on intervention external reports. A null or
    /// whitespace userId means no owner filter; otherwise only entries whose report's intervention
    /// technician has that ApplicationUserId are read or changed.
    /// </summary>
    public class InterventionExternalServiceService : ICRUDService<InterventionExternalService, InterventionExternalService>, IDisposable
    {
        /// <summary>
        /// Only Critical entries are written, for exceptions caught in reads and in Execute.
        /// </summary>
        private readonly ILogger logger;
        /// <summary>
        /// Shared by every method. When it is null, reads return an empty set or null and writes
        /// return a failed Result without touching the database.
        /// </summary>
        private readonly VELTADEXMaintenanceDbContext context;

        public InterventionExternalServiceService(VELTADEXMaintenanceDbContext dbContext, ILogger<InterventionExternalServiceService> logger)
        {
            context = dbContext;
            this.logger = logger;
        }

        /// <summary>
        /// Returns a deferred, untracked query, so nothing is sent to the database until the caller
        /// enumerates it. The caller can add filters or paging first.
        /// </summary>
        public IQueryable<InterventionExternalService> List(string userId = null)
        {
            if (this.context == null)
                return new List<InterventionExternalService>().AsQueryable();

            try
            {
                // Report, intervention and technician are loaded together, so each entity carries
                // the chain the owner filter walks.
                IQueryable<InterventionExternalServiceModel> query = this.context.InterventionExternalServices
                    .Include(x => x.InterventionExternalReport.Intervention.Technician)
                    .AsNoTracking()
                    ;


                if (!string.IsNullOrWhiteSpace(userId))
                {
                    // Equality is tested in the query, so an entry whose report has no technician
                    // is left out whenever a userId is given.
                    query = query.Where(x => x.InterventionExternalReport.Intervention.Technician.ApplicationUserId == userId);
                }

                return query;
            }
            catch (Exception ex)
            {
                if (this.logger.IsEnabled(LogLevel.Critical))
                    this.logger.LogCritical(ex, ex.Message);
                throw;
            }
        }

        public (IQueryable<InterventionExternalService>, int) Find(string commonholdId, int page = 1, int pageSize = 10, string[] sort = null, string search = null, string userId = null)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns null both when the id does not exist and when it belongs to another technician,
        /// so callers cannot tell the two apart.
        /// </summary>
        public async Task<InterventionExternalService> GetAsync(int id, string userId = null)
        {
            if (this.context == null)
                return null;

            try
            {
                IQueryable<InterventionExternalServiceModel> query = context.InterventionExternalServices
                    .Include(x => x.InterventionExternalReport.Intervention.Technician)
                    .AsNoTracking()
                ;

                if (!string.IsNullOrWhiteSpace(userId))
                {
                    query = query.Where(x => x.InterventionExternalReport.Intervention.Technician.ApplicationUserId == userId);
                }


                // The owner filter is applied before the id lookup. For example, id 7 on another
                // technician's report gives null rather than the row.
                return await query
                    .FirstOrDefaultAsync(x => x.Id == id)
                ;
            }
            catch (Exception ex)
            {
                if (this.logger.IsEnabled(LogLevel.Critical))
                    this.logger.LogCritical(ex, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Only the report id, description and value are copied from data, and any other fields it
        /// carries are ignored. An id above zero is rejected because the key is expected to be
        /// assigned on save.
        /// </summary>
        public async Task<Result> CreateAsync(InterventionExternalService data, string userId = null)
        {
            if (data.Id > 0 || this.context == null)
                return new Result(false, "Argumentos inválidos");

            var model = new InterventionExternalServiceModel
            {
                InterventionExternalReportId = data.InterventionExternalReportId,
                Description = data.Description,
                Value = data.Value
            };

            var res = await this.Execute(() =>
            {
                // The row is added before the ownership check because BelongsToUser reads the
                // report through this model's tracked entry.
                context.InterventionExternalServices.Add(model);

                if (!string.IsNullOrWhiteSpace(userId) && !this.BelongsToUser(model, userId))
                {
                    // The row is detached so it does not stay in the change tracker, where a later
                    // SaveChangesAsync on the same shared context would insert it.
                    context.Entry(model).State = EntityState.Detached;
                    throw new InvalidOperationException("Argumentos inválidos");
                }
            });

            if (res.Success)
            {
                // Copies the key assigned during save back to the caller's object. On failure,
                // data.Id keeps its original value.
                data.Id = model.Id;
            }

            return res;
        }

        /// <summary>
        /// The report id argument replaces any report id in the items, so every new row goes to
        /// that report. An empty sequence succeeds without a database call.
        /// </summary>
        public async Task<Result> CreateBulkAsync(int interventionReportId, IEnumerable<InterventionExternalService> data, string userId = null)
        {
            if (interventionReportId <= 0 || data == null || this.context == null)
                return new Result(false, "Argumentos inválidos");
            if (!data.Any())
                return new Result(true);

            var res = await this.Execute(() =>
            {
                var models = data.Select(x => new InterventionExternalServiceModel
                {
                    InterventionExternalReportId = interventionReportId,
                    Description = x.Description,
                    Value = x.Value
                }).ToList();

                context.InterventionExternalServices.AddRange(models);

                // Every row shares interventionReportId, so checking the first row settles
                // ownership for the whole batch. For example, three items for report 12 owned by
                // someone else are all detached and nothing is saved.
                if (!string.IsNullOrWhiteSpace(userId) && !this.BelongsToUser(models[0], userId))
                {
                    foreach (var m in models)
                        context.Entry(m).State = EntityState.Detached;
                    throw new InvalidOperationException("Argumentos inválidos");
                }
            });

            return res;
        }

        /// <summary>
        /// With a userId, only Description and Value change. Without one, SetValues copies every
        /// property of data whose name matches the entity, including the report id.
        /// </summary>
        public async Task<Result> UpdateAsync(InterventionExternalService data, string userId = null)
        {
            if (data.Id <= 0 || this.context == null)
                return new Result(false, "Argumentos inválidos");

            var res = await this.Execute(() =>
            {
                IQueryable<InterventionExternalServiceModel> query = context.InterventionExternalServices;

                if (!string.IsNullOrWhiteSpace(userId))
                {
                    // This lookup is tracked (there is no AsNoTracking), so the edits below are
                    // picked up by the save in Execute.
                    query = query
                        .Include(x => x.InterventionExternalReport.Intervention.Technician)
                        .Where(x => x.InterventionExternalReport.Intervention.Technician.ApplicationUserId == userId);
                }

                // If the id is not found, or is owned by someone else, nothing changes and the
                // result is a failure.
                var model = query.FirstOrDefault(x => x.Id == data.Id);

                if (model != null)
                {
                    if (!string.IsNullOrWhiteSpace(userId))
                    {
                        model.Description = data.Description;
                        model.Value = data.Value;
                    }
                    else
                    {
                        context.Entry(model).CurrentValues.SetValues(data);
                    }
                }
                else
                {
                    // The exception is thrown inside the action, so Execute logs it and returns a
                    // failed Result instead of letting it escape.
                    throw new InvalidOperationException("Argumentos inválidos");
                }
            });
            return res;
        }

        /// <summary>
        /// Removes every entry of the report that is visible to the user; with no userId, all of
        /// the report's entries go. Finding none still succeeds, because the save has nothing to
        /// write.
        /// </summary>
        public async Task<Result> DeleteBulkAsync(int interventionReportId, string userId = null)
        {
            if (interventionReportId <= 0 || this.context == null)
                return new Result(false, "Argumentos inválidos");

            var res = await this.Execute(() =>
            {
                IQueryable<InterventionExternalServiceModel> query = context.InterventionExternalServices;

                if (!string.IsNullOrWhiteSpace(userId))
                {
                    query = query
                        .Include(x => x.InterventionExternalReport.Intervention.Technician)
                        .Where(x => x.InterventionExternalReport.Intervention.Technician.ApplicationUserId == userId);
                }

                var models = query.Where(x => x.InterventionExternalReportId == interventionReportId).ToList();
                
                if (models != null && models.Count > 0)
                {
                    context.InterventionExternalServices.RemoveRange(models);
                }
            });

            return res;
        }

        /// <summary>
        /// Loads the report by the model's foreign key value, untracked so the check does not
        /// attach the report to the context. A report id that does not exist gives false. Unlike
        /// the query filters, this check compares the user id ignoring case.
        /// </summary>
        private bool BelongsToUser(InterventionExternalServiceModel model, string userId)
        {
            var report = context.Entry(model).Reference(x => x.InterventionExternalReport).Query()
                .Include(r => r.Intervention.Technician)
                .AsNoTracking()
                .FirstOrDefault();

            return report != null && string.Equals(report.Intervention?.Technician?.ApplicationUserId, userId, StringComparison.OrdinalIgnoreCase);
        }


        public Task<Result> DeleteAsync(int id, string userId = null)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// All write paths pass through here. The action stages changes and one save commits them,
        /// so a throw in the action means nothing is saved. Exceptions are logged as Critical,
        /// their message becomes the Result message, and they are not rethrown.
        /// </summary>
        private async Task<Result> Execute(Action action)
        {
            try
            {
                action();
                await this.context.SaveChangesAsync();
                return new Result(true);
            }
            catch (Exception ex)
            {
                if (this.logger.IsEnabled(LogLevel.Critical))
                    this.logger.LogCritical(ex, ex.Message);
                return new Result(false, ex.Message);
            }
        }

        public void Dispose()
        {

        }
    }
}
