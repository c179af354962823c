/*
 * Gives create, read, update and delete access to material records through the injected database
 * context. Reads return untracked entities, so edits made to them are not saved by a later
 * SaveChangesAsync on this context. Each write checks the id, then passes a small change to
 * Execute, which saves and turns any exception into a failed Result. Reads log and rethrow
 * instead, so read and write failures reach callers in different forms. A null context gives empty
 * or null reads and failed writes.
 */
using VELTADEX.Maintenance.API.Helpers;
using VELTADEX.Maintenance.API.Model;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace VELTADEX.Maintenance.API.Services
{
    public class MaterialService : ICRUDService<Entities.Material, Entities.Material>, IDisposable
    {
        private readonly ILogger logger;
        private readonly VELTADEXMaintenanceDbContext context; 

        public MaterialService(VELTADEXMaintenanceDbContext dbContext,
            ILogger<MaterialService> logger)
        {
            context = dbContext;
            this.logger = logger;
        }
    
        /// <summary>
        /// Returns a deferred query that runs only when the caller enumerates it.
        /// </summary>
        public IQueryable<Entities.Material> List(string userId = null)
        {
            if (context == null)
            {
                return new List<Entities.Material>().AsQueryable();
            }
            try
            {
                return context.Materials.AsNoTracking();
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

        public (IQueryable<Entities.Material>, int) Find(string commonholdId, int page = 1, int pageSize = 10, string[] sort = null, string search = null, string userId = null)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Yields the material whose Id equals id, or null when no row matches.
        /// </summary>
        public async Task<Entities.Material> GetAsync(int id, string userId = null)
        {
            if (context == null)
            {
                return null;
            }

            try
            {
                var model = await context.Materials
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == id);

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

        public async Task<Result> CreateAsync(Entities.Material data, string userId = null)
        {
            // A positive Id marks an existing record, so creation accepts only 0 or less; for
            // example Id 5 returns the invalid-arguments Result and saves nothing.
            if (data.Id > 0 || context == null)
            {
                return new Result(false, "Argumentos inválidos");
            }

            // Only Name, DefaultCost and DefaultPrice are carried into the new model.
            var model = new MaterialModel
            {
                Name = data.Name,
                DefaultCost = data.DefaultCost,
                DefaultPrice = data.DefaultPrice
            };
            var result = await Execute(() =>
            {
                context.Materials.Add(model);
            });
            if (result.Success)
            {
                // Copies the key the model holds after the save back onto the caller's object, so
                // the caller sees the new Id only on success.
                data.Id = model.Id;
            }
            return result;
        }

        public async Task<Result> UpdateAsync(Entities.Material data, string userId = null)
        {
            if (data.Id <= 0 || context == null)
            {
                return new Result(false, "Argumentos inválidos");
            }

            var result = await Execute(() =>
            {
                // This lookup is tracked, unlike the reads, because SetValues needs a tracked
                // entry for SaveChangesAsync to write an update; an unknown id saves nothing and
                // still reports success.
                var model = context.Materials.FirstOrDefault(x => x.Id == data.Id);
                if (model != null)
                {
                    // Copies every property of data whose name matches one on the entity, so
                    // values left at their defaults on data overwrite stored values as well.
                    context.Entry(model).CurrentValues.SetValues(data);


                }
            });
            return result;
        }

        public async Task<Result> DeleteAsync(int id, string userId = null)
        {
            if (id <= 0 || context == null)
            {
                return new Result(false, "Argumentos inválidos");
            }

            var result = await Execute(() =>
            {
                // A missing id removes nothing and still reports success.
                var model = context.Materials.FirstOrDefault(x => x.Id == id);
                if (model != null)
                {
                    context.Materials.Remove(model);
                }
            });
            return result;
        }

        /// <summary>
        /// Runs the change, then saves once; an exception from either step is logged and returned
        /// as a failed Result carrying its message.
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
                if (logger.IsEnabled(LogLevel.Critical))
                {
                    logger.LogCritical(ex, ex.Message);
                }
                return new Result(false, ex.Message);
               
            }
        }

        public void Dispose()
        {
        }
    }
}
