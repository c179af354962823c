/*
 * Stores, updates and bulk-deletes unlisted materials attached to intervention reports through the
 * EF Core context. When a user id is given, reads, updates and bulk deletes are narrowed to rows
 * whose report's intervention technician carries that application user id. Reads hand back
 * untracked queries with the report, intervention and technician chain loaded, and log then
 * rethrow on error. Writes run inside Execute, which applies the change, saves, and turns any
 * exception into a failed Result carrying its message. CreateAsync copies the database-generated
 * key back onto the caller's object once the save succeeds.
 */
using VELTADEX.Maintenance.API.Helpers;
using VELTADEX.Maintenance.API.Model;
using VELTADEX.Maintenance.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace VELTADEX.Maintenance.API.Services
{
    public class InterventionUnlistedMaterialService : ICRUDService<Entities.InterventionUnlistedMaterial, Entities.InterventionUnlistedMaterial>, IDisposable
    {
        private readonly ILogger logger;
        private readonly VELTADEXMaintenanceDbContext context;

        public InterventionUnlistedMaterialService(
            VELTADEXMaintenanceDbContext dbContext,
            ILogger<InterventionUnlistedMaterialService> logger)
        {
            context = dbContext;
            this.logger = logger;
        }

        public IQueryable<Entities.InterventionUnlistedMaterial> List(string userId = null)
        {
            // A missing context yields an empty sequence rather than an exception.
            if (context == null)
            {
                return new List<Entities.InterventionUnlistedMaterial>().AsQueryable();
            }


            try
            {
                // AsNoTracking means edits made to the returned entities are not picked up by a
                // later save on this context. The query is only built here and runs when the
                // caller enumerates it, so database errors surface at that point, outside this try
                // block.
                var entities = context.InterventionUnlistedMaterials
                    .Include(x => x.InterventionReport.Intervention.Technician)
                    .AsNoTracking();

                // A null, empty or whitespace userId applies no filter, so every material row is
                // visible.
                if (!string.IsNullOrWhiteSpace(userId))
                {
                    entities = entities.Where(x => x.InterventionReport.Intervention.Technician.ApplicationUserId == userId);
                }

                return entities;
            }
            catch (Exception e)
            {
                if (logger.IsEnabled(LogLevel.Critical))
                {
                    logger.LogCritical(0, e, e.Message);
                }

                throw;
            }
        }

        public async Task<Entities.InterventionUnlistedMaterial> GetAsync(int id, string userId = null)
        {
            if (context == null)
            {
                return null;
            }

            try
            {
                var entities = context.InterventionUnlistedMaterials
                    .Include(x => x.InterventionReport.Intervention.Technician)
                    .AsNoTracking();

                if (!string.IsNullOrWhiteSpace(userId))
                {
                    entities = entities.Where(x => x.InterventionReport.Intervention.Technician.ApplicationUserId == userId);
                }

                // Returns null both when the id does not exist and when it belongs to another
                // technician's report.
                var data = await entities.FirstOrDefaultAsync(x => x.Id == id);

                return data;
            }
            catch (Exception e)
            {
                if (logger.IsEnabled(LogLevel.Critical))
                {
                    logger.LogCritical(0, e, e.Message);
                }

                throw;
            }
        }

        public async Task<Result> CreateAsync(Entities.InterventionUnlistedMaterial data, string userId = null)
        {
            // A new row must not carry a key, so any positive Id is rejected; zero or a negative
            // Id passes.
            if (data.Id > 0 || context == null)
            {
                return new Result(false, "Argumentos inválidos");
            }

            // Only the report id, description and quantity are copied; unlike CreateBulkAsync,
            // Price and Cost are not set, and userId plays no part in the insert.
            var model = new InterventionUnlistedMaterialModel 
            {
                InterventionReportId = data.InterventionReportId,
                Description = data.Description,
                Quantity = data.Quantity
            };

            // EF Core writes the store-generated key onto the tracked model during
            // SaveChangesAsync, which is what makes model.Id readable below.
            var result = await Execute(() => context.InterventionUnlistedMaterials.Add(model));

            if (result.Success)
            {
                data.Id = model.Id;
            }

            return result;
        }

        /// <summary>
        /// Every created row is tied to interventionReportId from the argument; any
        /// InterventionReportId on the incoming items is ignored.
        /// </summary>
        public async Task<Result> CreateBulkAsync(int interventionReportId, IEnumerable<Entities.InterventionUnlistedMaterial> data, string userId = null)
        {
            if (interventionReportId <= 0 || data == null || context == null)
            {
                return new Result(false, "Argumentos inválidos");
            }

            // An empty sequence counts as success and makes no database call.
            if (!data.Any())
            {
                return new Result(true);
            }

            // The items are projected and materialised before AddRange, so all of them are saved
            // in one SaveChangesAsync; three input items become three new rows.
            var result = await Execute(() => context.InterventionUnlistedMaterials.AddRange(data.Select(x => new InterventionUnlistedMaterialModel()
            {
                InterventionReportId = interventionReportId,
                Description = x.Description ,
                Quantity = x.Quantity,
                Price = x.Price,
                Cost = x.Cost
            }).ToList()));

            return result;
        }

        public async Task<Result> UpdateAsync(Entities.InterventionUnlistedMaterial data, string userId = null)
        {
            if (data.Id <= 0 || context == null)
            {
                return new Result(false, "Argumentos inválidos");
            }

            var result = await Execute(() =>
            {
                // Tracking is required here because Execute saves the changes made to this entity,
                // and an untracked entity would not be written.
                var entities = context.InterventionUnlistedMaterials
                    .Include(x => x.InterventionReport.Intervention.Technician)
                    .AsTracking();

                if (!string.IsNullOrWhiteSpace(userId))
                {
                    entities = entities.Where(x => x.InterventionReport.Intervention.Technician.ApplicationUserId == userId);
                }

                // The lookup is synchronous because Execute takes a plain Action, not an async
                // delegate.
                var entity = entities.FirstOrDefault(x => x.Id == data.Id);
                if (entity != null)
                {
                    // With a userId only Description and Quantity may change. Without one,
                    // SetValues copies every same-named property from data, including Price, Cost
                    // and InterventionReportId.
                    if (!string.IsNullOrWhiteSpace(userId))
                    {
                        entity.Description = data.Description;
                        entity.Quantity = data.Quantity;
                    }
                    else
                    {
                        context.Entry(entity).CurrentValues.SetValues(data);
                    }
                }
                else
                {
                    // Execute catches this and returns a failed Result with this message, covering
                    // both an unknown id and a row outside the user's scope.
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
                var query = context.InterventionUnlistedMaterials
                    .Include(x => x.InterventionReport.Intervention.Technician)
                    .AsTracking();

                if (!string.IsNullOrWhiteSpace(userId))
                {
                    query = query.Where(x => x.InterventionReport.Intervention.Technician.ApplicationUserId == userId);
                }

                // Rows are loaded before removal; if none match, nothing is marked and the save
                // still reports success.
                var entities = query.Where(x => x.InterventionReportId == interventionReportId).ToList();
                if (entities != null && entities.Count > 0)
                {
                    context.InterventionUnlistedMaterials.RemoveRange(entities);
                }
            });

            return result;
        }


        public (IQueryable<Entities.InterventionUnlistedMaterial>, int) Find(string commonholdId, int page = 1, int pageSize = 10, string[] sort = null, string search = null, string userId = null)
        {
            throw new NotImplementedException();
        }

        public Task<Result> DeleteAsync(int id, string userId = null)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Runs the action synchronously, then saves. Unlike List and GetAsync, failures from
        /// either step are logged and returned as Result(false, message) instead of being rethrown.
        /// </summary>
        private async Task<Result> Execute(Action action)
        {
            try
            {
                action.Invoke();

                await context.SaveChangesAsync();

                return new Result(true);
            }
            catch (Exception e)
            {
                if (logger.IsEnabled(LogLevel.Critical))
                {
                    logger.LogCritical(0, e, e.Message);
                }

                return new Result(false, e.Message);
            }
        }

        /// <summary>
        /// Dispose releases nothing; the injected context is not disposed by this class.
        /// </summary>
        public void Dispose() { }
    }
}
