/*
 * Reads managers untracked and inserts new ones whose string key is supplied by the caller, with
 * no per-user filtering. Reads log critical errors and rethrow. Creation adds the model inside
 * Execute, which saves and returns a Result instead of throwing.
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
    public class ManagerService
    {
        private readonly ILogger logger;
        private readonly VELTADEXMaintenanceDbContext context;

        public ManagerService(VELTADEXMaintenanceDbContext dbContext, ILogger<ManagerService> logger)
        {
            context = dbContext;
            this.logger = logger;
        }

        public IQueryable<Manager> List()
        {
            if (context == null)
            {
                // With no context, callers get an empty sequence instead of an exception.
                return new List<Manager>().AsQueryable();
            }

            try
            {
                // The query is deferred, so failures appear when the caller enumerates it, not
                // inside this try.
                var entities = context.Managers.AsNoTracking();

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

        public async Task<Manager> GetAsync(string id)
        {
            if (context == null)
            {
                return null;
            }

            try
            {
                var entities = context.Managers.AsNoTracking();

                // The key is a string, matched exactly; an unknown id yields null.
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

        public async Task<Result> CreateAsync(Manager data, string userId = null)
        {
            // Unlike the integer-keyed services, a manager's key must be supplied: a null or empty
            // Id is rejected, though a whitespace-only Id passes.
            if (string.IsNullOrEmpty(data.Id) || context == null)
            {
                return new Result(false, "Argumentos inválidos");
            }

            // The caller's Id is used as the primary key, together with Name and
            // ApplicationUserId.
            var model = new ManagerModel 
            {
                Id = data.Id,
                Name = data.Name,
                ApplicationUserId = data.ApplicationUserId
            };

            var result = await Execute(() => context.Managers.Add(model));

            if (result.Success)
            {
                data.Id = model.Id;
            }

            return result;
        }

        /// <summary>
        /// Runs the action, then SaveChangesAsync; on any exception it logs at Critical level and
        /// returns a failed Result with the exception message.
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
        /// The class does not declare IDisposable, and this method releases nothing.
        /// </summary>
        public void Dispose() { }
    }
}
