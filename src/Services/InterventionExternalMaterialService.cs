/*
 * Creates, reads, updates and bulk-deletes the material lines attached to an external intervention
 * report. Reads return untracked queries. Every write goes through Execute, which applies a change
 * to the shared context, saves it, and turns any exception into a logged, failed Result instead of
 * throwing. An optional userId limits reads, updates and bulk deletes to rows whose report belongs
 * to an intervention whose technician has that ApplicationUserId. A null or blank userId applies
 * no such filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VELTADEX.Maintenance.API.Helpers;
using VELTADEX.Maintenance.API.Model;
using Microsoft.EntityFrameworkCore;
using Entity = VELTADEX.Maintenance.Entities;
using VELTADEX.Maintenance.API.Extensions;
using Microsoft.Extensions.Logging;

namespace VELTADEX.Maintenance.API.Services
{
    public class InterventionExternalMaterialService : ICRUDService<Entity.InterventionExternalMaterial, Entity.InterventionExternalMaterial>, IDisposable
    {
        private readonly ILogger logger;
        private readonly VELTADEXMaintenanceDbContext context;

        public InterventionExternalMaterialService(VELTADEXMaintenanceDbContext dbContext, ILogger<InterventionExternalMaterialService> logger)
        {
            this.context = dbContext;
            this.logger = logger;
        }

        public IQueryable<Entity.InterventionExternalMaterial> List(string userId = null)
        {
            if (context == null)
                return new List<Entity.InterventionExternalMaterial>().AsQueryable();

            try
            {
                var query = context.InterventionExternalMaterials
                    .Include(x => x.InterventionExternalReport.Intervention.Technician)
                    .AsNoTracking();

                // The query is only composed here and runs when the caller enumerates it, so
                // database errors raised at that point reach the caller, not this catch.
                if (!string.IsNullOrWhiteSpace(userId))
                {
                    query = query.Where(x => x.InterventionExternalReport.Intervention.Technician.ApplicationUserId == userId);
                }

                return query;
            }
            catch (Exception ex)
            {
                this.logger.LogCritical(ex, ex.Message);
                throw;
            }
        }

        public async Task<Entity.InterventionExternalMaterial> GetAsync(int id, string userId = null)
        {
            if (context == null)
                return null;

            try
            {
                var query = context.InterventionExternalMaterials
                    .Include(x => x.InterventionExternalReport.Intervention.Technician)
                    .AsNoTracking();

                if (!string.IsNullOrWhiteSpace(userId))
                {
                    query = query.Where(x => x.InterventionExternalReport.Intervention.Technician.ApplicationUserId == userId);
                }

                // Yields null both when the id does not exist and when the row belongs to another
                // technician's report, so callers cannot tell the two apart.
                var data = await query.FirstOrDefaultAsync(x => x.Id == id);
                return data;
            }
            catch (Exception ex)
            {
                this.logger.LogCritical(ex, ex.Message);
                throw;
            }
        }

        public async Task<Result> CreateAsync(Entity.InterventionExternalMaterial data, string userId = null)
        {
            // A positive Id marks a row that already exists, so it is refused and the key is left
            // for the database to assign.
            if (data.Id > 0 || context == null)
            {
                return new Result(false, "Argumentos inválidos");
            }

            var dbData = new InterventionExternalMaterialModel
            {
                InterventionExternalReportId = data.InterventionExternalReportId,
                Description = data.Description,
                Value = data.Value
            };

            var result = await Execute(() => context.InterventionExternalMaterials.Add(dbData));
            if (result.Success)
            {
                // The generated key is known only after SaveChangesAsync inside Execute, so it is
                // copied back onto the caller's object only on success.
                data.Id = dbData.Id;
            }

            return result;
        }

        public async Task<Result> CreateBulkAsync(int interventionReportId, IEnumerable<Entity.InterventionExternalMaterial> data, string userId = null)
        {
            if (interventionReportId <= 0 || data == null || context == null)
            {
                return new Result(false, "Argumentos inválidos");
            }

            // An empty sequence counts as success and skips the save entirely.
            if (data.Any() == false)
            {
                return new Result(true);
            }

            // Every item is attached to interventionReportId, whatever report id it carried
            // itself. ToList builds the rows before AddRange, and the new keys are not copied back
            // onto the input items.
            var result = await Execute(() => context.InterventionExternalMaterials.AddRange(data.Select(x =>
            {
                var dbData = new InterventionExternalMaterialModel
                {
                    InterventionExternalReportId = interventionReportId,
                    Description = x.Description,
                    Value = x.Value
                };

                return dbData;
            }).ToList()));

            return result;
        }

        public async Task<Result> UpdateAsync(Entity.InterventionExternalMaterial data, string userId = null)
        {
            if (data.Id <= 0 || context == null)
            {
                return new Result(false, "Argumentos inválidos");
            }

            var result = await Execute(() =>
            {
                // Unlike the reads, this query is tracked, so the edits made below are picked up
                // by SaveChangesAsync in Execute.
                var query = context.InterventionExternalMaterials.AsQueryable();

                if (!string.IsNullOrWhiteSpace(userId))
                {
                    query = query
                        .Include(x => x.InterventionExternalReport.Intervention.Technician)
                        .Where(x => x.InterventionExternalReport.Intervention.Technician.ApplicationUserId == userId);
                }

                var dbData = query.FirstOrDefault(x => x.Id == data.Id);
                if (dbData != null)
                {
                    // Without a userId, SetValues copies every matching property of data onto the
                    // tracked row, including its report id. With a userId, only Description and
                    // Value change, so the line stays on its report.
                    if (string.IsNullOrWhiteSpace(userId))
                    {
                        context.Entry(dbData).CurrentValues.SetValues(data);
                    }
                    else
                    {
                        dbData.Description = data.Description;
                        dbData.Value = data.Value;
                    }
                }
                else
                {
                    // Thrown for a missing or not-owned row; Execute catches it and returns it as
                    // a failed Result carrying this message.
                    throw new InvalidOperationException("Argumentos inválidos");
                }
            });

            return result;
        }

        public async Task<Result> DeleteBulkAsync(int interventionReportId, string userId = null)
        {
            if (interventionReportId <= 0 || context == null)
            {
                return new Result(false, "Argumentos inválidos");
            }

            var result = await Execute(() =>
            {
                var query = context.InterventionExternalMaterials.AsQueryable();

                if (!string.IsNullOrWhiteSpace(userId))
                {
                    query = query
                        .Include(x => x.InterventionExternalReport.Intervention.Technician)
                        .Where(x => x.InterventionExternalReport.Intervention.Technician.ApplicationUserId == userId);
                }

                // Removes every line of the report, or only the caller's lines when userId is set.
                // When nothing matches, the save still runs and the result is a success.
                var data = query.Where(x => x.InterventionExternalReportId == interventionReportId).ToList();
                if (data != null && data.Count > 0)
                {
                    context.InterventionExternalMaterials.RemoveRange(data);
                }
            });

            return result;
        }


        public (IQueryable<Entity.InterventionExternalMaterial>, int) Find(string commonholdId, int page = 1, int pageSize = 10, string[] sort = null, string search = null, string userId = null)
        {
            throw new NotImplementedException();
        }

        public Task<Result> DeleteAsync(int id, string userId = null)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Runs the action, then saves all pending changes on the context in one SaveChangesAsync
        /// call. Both steps share one try block, so an exception from either, such as the not-found
        /// case in UpdateAsync, is logged as critical and returned as Result(false, message)
        /// instead of propagating.
        /// </summary>
        private async Task<Result> Execute(Action action)
        {
            try
            {
                action.Invoke();
                await context.SaveChangesAsync();

                return new Result(true);
            }
            catch (Exception ex)
            {
                this.logger.LogCritical(ex, ex.Message);
                return new Result(false, ex.Message);
            }
        }

        #region IDisposable Support
        public void Dispose() { }
        #endregion
    }
}
