/*
 * Gives create, read, update and delete access to technician records, along with two lookups that
 * connect a technician to an application user. Every read uses untracked queries. Read failures
 * are logged at Critical level and rethrown. Each write validates the id, then hands a small
 * change to Execute, which saves and returns a failed Result rather than throwing. A null context
 * gives empty or null reads and failed writes.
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
    public class TechnicianService : ICRUDService<Entities.Technician, Entities.Technician>, IDisposable
    {
        private readonly ILogger logger;
        private readonly VELTADEXMaintenanceDbContext context; 

        public TechnicianService(VELTADEXMaintenanceDbContext dbContext,
            ILogger<TechnicianService> logger)
        {
            context = dbContext;
            this.logger = logger;
        }
    
        /// <summary>
        /// The query is deferred, so it runs only when the caller enumerates it.
        /// </summary>
        public IQueryable<Entities.Technician> List(string userId = null)
        {
            if (context == null)
            {
                return new List<Entities.Technician>().AsQueryable();
            }
            try
            {
                return context.Technicians.AsNoTracking();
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

        public (IQueryable<Entities.Technician>, int) Find(string commonholdId, int page = 1, int pageSize = 10, string[] sort = null, string search = null, string userId = null)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns the technician with this Id, or null when none exists.
        /// </summary>
        public async Task<Entities.Technician> GetAsync(int id, string userId = null)
        {
            if (context == null)
            {
                return null;
            }

            try
            {
                var model = await context.Technicians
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

        /// <summary>
        /// Returns the email of the application user linked to the technician with this id.
        /// </summary>
        public async Task<string> GetEmailAsync(int id)
        {
            
            if (context == null)
            {
                return null;
            }

            try
            {
                // Inner join on ApplicationUserId equal to the user Id, then filter on the
                // technician Id and project only Email. A technician without a matching user
                // therefore gives null, just as an unknown id does.
                var query = context.Technicians.AsNoTracking()
                .Join(context.ApplicationUsers.AsNoTracking(), 
                t => t.ApplicationUserId,
                u => u.Id, (t,u) => new { t.Id, u.Email })
                .Where(x => x.Id == id)
                .Select(x => x.Email);
               
                var email = await query.FirstOrDefaultAsync();
                
                return email;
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

        /// <summary>
        /// Finds the technician whose ApplicationUserId equals userId, or null when there is none.
        /// No ordering is applied, so if several technicians share the id, which one comes back is
        /// not specified.
        /// </summary>
        public async Task<Entities.Technician> GetByUserIdAsync(string userId)
        {
            if (context == null)
            {
                return null;
            }

            try
            {
                // The comparison runs in SQL.
                var model = await context.Technicians
                .AsNoTracking()               
                .FirstOrDefaultAsync(x => x.ApplicationUserId == userId);
               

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

        public async Task<Result> CreateAsync(Entities.Technician data, string userId = null)
        {
            // Creation accepts only an Id of 0 or less; for example Id 3 returns the
            // invalid-arguments Result without touching the database.
            if (data.Id > 0 || context == null)
            {
                return new Result(false, "Argumentos inválidos");
            }

            // ApplicationUserId, Name, Rate and Type are the only fields carried into the new
            // model.
            var model = new TechnicianModel
            {
                ApplicationUserId = data.ApplicationUserId, 
                Name = data.Name,
                Rate = data.Rate,
                Type = data.Type
            };
            var result = await Execute(() =>
            {
                context.Technicians.Add(model);
            });
            if (result.Success)
            {
                // Copies the key the model holds after a successful save back to the caller's
                // object.
                data.Id = model.Id;
            }
            return result;
        }

        public async Task<Result> UpdateAsync(Entities.Technician data, string userId = null)
        {
            if (data.Id <= 0 || context == null)
            {
                return new Result(false, "Argumentos inválidos");
            }

            var result = await Execute(() =>
            {
                // Loaded with tracking so that the values set below are written by
                // SaveChangesAsync; an id with no row saves nothing and still reports success.
                var model = context.Technicians.FirstOrDefault(x => x.Id == data.Id);
                if (model != null)
                {
                    // Copies every property of data whose name matches one on the entity,
                    // including values left at their defaults.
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
                var model = context.Technicians.FirstOrDefault(x => x.Id == id);
                if (model != null)
                {
                    context.Technicians.Remove(model);
                }
            });
            return result;
        }

        /// <summary>
        /// Invokes the change synchronously, then saves once. Any exception from either step is
        /// logged and returned as a Result with Success false and the exception message, so the
        /// write methods report database errors through their Result.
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
