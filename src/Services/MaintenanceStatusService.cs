/*
 * Reads and writes maintenance statuses through the EF Core context. The userId parameters are
 * never used to filter. Reads return untracked data and log then rethrow failures. Creates and
 * updates run inside Execute, which saves and converts exceptions into a failed Result. A
 * successful create writes the generated key back to the caller's object.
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
    public class MaintenanceStatusService : ICRUDService<MaintenanceStatus, MaintenanceStatus>, IDisposable
    {
        private readonly ILogger logger;
        private readonly VELTADEXMaintenanceDbContext context;

        public MaintenanceStatusService(VELTADEXMaintenanceDbContext dbContext, ILogger<MaintenanceStatusService> logger)
        {
            context = dbContext;
            this.logger = logger;
        }

        public IQueryable<MaintenanceStatus> List(string userId = null)
        {
            if (context == null)
            {
                return new List<MaintenanceStatus>().AsQueryable();
            }

            try
            {
                // Deferred query: it executes when enumerated by the caller, so this catch does
                // not see database errors.
                return context.MaintenanceStatuses.AsNoTracking();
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

        public async Task<MaintenanceStatus> GetAsync(int id, string userId = null)
        {
            if (context == null)
            {
                return null;
            }

            try
            {
                // Null is returned when no status has this id.
                var data = await context.MaintenanceStatuses.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);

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

        public async Task<Result> CreateAsync(MaintenanceStatus data, string userId = null)
        {
            // A positive Id means the status already exists, so it is refused with a short
            // "inválidos" message.
            if (data.Id > 0 || context == null)
            {
                return new Result(false, "inválidos");
            }

            // Name and Options are the only values carried into the inserted model.
            var model = new MaintenanceStatusModel 
            {
                Name = data.Name,
                Options = data.Options
            };

            var result = await Execute(() => context.MaintenanceStatuses.Add(model));

            if (result.Success)
            {
                data.Id = model.Id;
            }

            return result;
        }

        public async Task<Result> UpdateAsync(MaintenanceStatus data, string userId = null)
        {
            // Only an Id of zero is turned away here. A negative Id reaches the lookup, finds no
            // row, and ends in a successful Result.
            if (data.Id == 0 || context == null)
            {
                return new Result(false, "inválidos");
            }

            var result = await Execute(() =>
            {
                // The entity is tracked by default, so the SetValues copy of same-named properties
                // from data is written by the save in Execute. If no row matches, nothing is
                // written.
                var entity = context.MaintenanceStatuses.FirstOrDefault(x => x.Id == data.Id);
                if (entity != null)
                {
                    context.Entry(entity).CurrentValues.SetValues(data);
                }
            });

            return result;
        }

        public (IQueryable<MaintenanceStatus>, int) Find(string commonholdId, int page = 1, int pageSize = 10, string[] sort = null, string search = null, string userId = null)
        {
            throw new NotImplementedException();
        }

        public Task<Result> DeleteAsync(int id, string userId = null)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The action runs first and the save second; an exception from either is logged and
        /// surfaces only as Result(false, message).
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
        /// Dispose releases nothing.
        /// </summary>
        public void Dispose() { }
    }
}
