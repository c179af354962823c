/*
 * Manages the material lines (material id and quantity) recorded on intervention reports, using a
 * single EF Core context for all operations. Read methods build untracked queries that include
 * each report's intervention and technician, so the optional owner filter can reach the
 * technician's ApplicationUserId. Each write stages its changes in a lambda handed to Execute,
 * which saves once and reports success or the caught exception's message as a Result. A non-blank
 * userId makes creates verify report ownership before saving and restricts updates and bulk
 * deletes to that technician's rows.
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
    /// Service for the materials used on intervention reports. A null or whitespace userId disables
    /// the owner filter; otherwise rows are limited to the technician with that ApplicationUserId.
    /// </summary>
    public class InterventionMaterialService : ICRUDService<InterventionMaterial, InterventionMaterial>, IDisposable
    {
        /// <summary>
        /// Written to only at Critical level, when a read rethrows or Execute catches.
        /// </summary>
        private readonly ILogger logger;
        /// <summary>
        /// When this is null, List yields an empty set, GetAsync yields null and every write
        /// returns a failed Result.
        /// </summary>
        private readonly VELTADEXMaintenanceDbContext context;

        public InterventionMaterialService(VELTADEXMaintenanceDbContext dbContext, ILogger<InterventionMaterialService> logger)
        {
            context = dbContext;
            this.logger = logger;
        }

        /// <summary>
        /// The query is only built, not run; the database is hit when the caller enumerates it,
        /// after adding any further filtering.
        /// </summary>
        public IQueryable<InterventionMaterial> List(string userId = null)
        {
            if (this.context == null)
                return new List<InterventionMaterial>().AsQueryable();

            try
            {
                // The include chain reaches the technician, so each returned material carries the
                // owner data the filter tests.
                IQueryable<InterventionMaterialModel> query = this.context.InterventionMaterials
                    .Include(x => x.InterventionReport.Intervention.Technician)
                    .AsNoTracking()
                    ;


                if (!string.IsNullOrWhiteSpace(userId))
                {
                    // A report whose technician is missing cannot equal a non-blank userId, so its
                    // materials drop out of the result.
                    query = query.Where(x => x.InterventionReport.Intervention.Technician.ApplicationUserId == userId);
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

        public (IQueryable<InterventionMaterial>, int) Find(string commonholdId, int page = 1, int pageSize = 10, string[] sort = null, string search = null, string userId = null)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Gives null for an unknown id and for an id on another technician's report alike.
        /// </summary>
        public async Task<InterventionMaterial> GetAsync(int id, string userId = null)
        {
            if (this.context == null)
                return null;

            try
            {
                IQueryable<InterventionMaterialModel> query = context.InterventionMaterials
                    .Include(x => x.InterventionReport.Intervention.Technician)
                    .AsNoTracking()
                ;

                if (!string.IsNullOrWhiteSpace(userId))
                {
                    query = query.Where(x => x.InterventionReport.Intervention.Technician.ApplicationUserId == userId);
                }


                // The id is matched only among rows that survived the owner filter.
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
        /// Copies just report id, material id and quantity into a new entity. A positive incoming
        /// id counts as invalid, since new keys come from the save.
        /// </summary>
        public async Task<Result> CreateAsync(InterventionMaterial data, string userId = null)
        {
            if (data.Id > 0 || this.context == null)
                return new Result(false, "Argumentos inválidos");

            var model = new InterventionMaterialModel
            {
                InterventionReportId = data.InterventionReportId,
                MaterialId = data.MaterialId,
                Quantity = data.Quantity
            };

            var res = await this.Execute(() =>
            {
                // The row is added first so BelongsToUser can query its report through the tracked
                // entry.
                context.InterventionMaterials.Add(model);

                if (!string.IsNullOrWhiteSpace(userId) && !this.BelongsToUser(model, userId))
                {
                    // Detaching removes the rejected row from the shared context; left attached,
                    // any later save on that context would insert it.
                    context.Entry(model).State = EntityState.Detached;
                    throw new InvalidOperationException("Argumentos inválidos");
                }
            });

            if (res.Success)
            {
                // After a successful save, the generated key is written back into the caller's
                // object. A failed Result leaves data.Id unchanged.
                data.Id = model.Id;
            }

            return res;
        }

        /// <summary>
        /// Every item is placed on interventionReportId whatever report id it carries. A null
        /// sequence fails, and an empty one succeeds immediately.
        /// </summary>
        public async Task<Result> CreateBulkAsync(int interventionReportId, IEnumerable<InterventionMaterial> data, string userId = null)
        {
            if (interventionReportId <= 0 || data == null || this.context == null)
                return new Result(false, "Argumentos inválidos");
            if (!data.Any())
                return new Result(true);

            var res = await this.Execute(() =>
            {
                var models = data.Select(x => new InterventionMaterialModel
                {
                    InterventionReportId = interventionReportId,
                    MaterialId = x.MaterialId,
                    Quantity = x.Quantity
                }).ToList();

                context.InterventionMaterials.AddRange(models);

                // One check covers the batch because all rows point at the same report. For
                // example, two materials for report 5 owned by another user are both detached and
                // the whole batch fails.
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
        /// With a userId, only Quantity is changed. With none, SetValues overwrites every entity
        /// property that has a same-named property on data.
        /// </summary>
        public async Task<Result> UpdateAsync(InterventionMaterial data, string userId = null)
        {
            if (data.Id <= 0 || this.context == null)
                return new Result(false, "Argumentos inválidos");

            var res = await this.Execute(() =>
            {
                IQueryable<InterventionMaterialModel> query = context.InterventionMaterials;

                if (!string.IsNullOrWhiteSpace(userId))
                {
                    // The row is loaded tracked, so assigning its properties is enough for
                    // Execute's save to write them.
                    query = query
                        .Include(x => x.InterventionReport.Intervention.Technician)
                        .Where(x => x.InterventionReport.Intervention.Technician.ApplicationUserId == userId);
                }

                // A missing or foreign id leaves the data untouched, and the result is a
                // failure.
                var model = query.FirstOrDefault(x => x.Id == data.Id);

                if (model != null)
                {
                    if (!string.IsNullOrWhiteSpace(userId))
                    {
                        model.Quantity = data.Quantity;
                    }
                    else
                    {
                        context.Entry(model).CurrentValues.SetValues(data);
                    }
                }
                else
                {
                    // Throwing here lets Execute log the error and convert it into a failed
                    // Result.
                    throw new InvalidOperationException("Argumentos inválidos");
                }
            });
            return res;
        }

        /// <summary>
        /// Deletes all of a report's materials that pass the owner filter. Zero matches is not an
        /// error: the save just has no changes to write.
        /// </summary>
        public async Task<Result> DeleteBulkAsync(int interventionReportId, string userId = null)
        {
            if (interventionReportId <= 0 || this.context == null)
                return new Result(false, "Argumentos inválidos");

            var res = await this.Execute(() =>
            {
                IQueryable<InterventionMaterialModel> query = context.InterventionMaterials;

                if (!string.IsNullOrWhiteSpace(userId))
                {
                    query = query
                        .Include(x => x.InterventionReport.Intervention.Technician)
                        .Where(x => x.InterventionReport.Intervention.Technician.ApplicationUserId == userId);
                }

                var models = query.Where(x => x.InterventionReportId == interventionReportId).ToList();
                
                if (models != null && models.Count > 0)
                {
                    context.InterventionMaterials.RemoveRange(models);
                }
            });

            return res;
        }

        /// <summary>
        /// Queries the report by the model's foreign key without attaching it. It returns false if
        /// the report is absent, and compares the user id ignoring case, whereas the query filters
        /// use plain equality.
        /// </summary>
        private bool BelongsToUser(InterventionMaterialModel model, string userId)
        {
            var report = context.Entry(model).Reference(x => x.InterventionReport).Query()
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
        /// Wraps every write: the action runs, then one SaveChangesAsync commits its changes, and
        /// an exception at either step is logged and returned as a failed Result with its message
        /// rather than thrown.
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
