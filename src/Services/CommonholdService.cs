/*
 * Reads commonhold records for read-only use: List hands back an untracked query that runs only
 * when the caller enumerates it, and GetAsync fetches one record by its string id. Both log any
 * failure as critical and rethrow it, while a null context yields an empty query or null instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VELTADEX.Maintenance.API.Model;
using Microsoft.EntityFrameworkCore;
using Entity = VELTADEX.Maintenance.Entities;
using VELTADEX.Maintenance.API.Extensions;
using Microsoft.Extensions.Logging;

namespace VELTADEX.Maintenance.API.Services
{
    public class CommonholdService
    {
        private readonly ILogger logger;
        private readonly VELTADEXMaintenanceDbContext context;

        public CommonholdService(VELTADEXMaintenanceDbContext dbContext, ILogger<CommonholdService> logger)
        {
            this.context = dbContext;
            this.logger = logger;
        }

        public IQueryable<Entity.Commonhold> List()
        {
            if (context == null)
                return new List<Entity.Commonhold>().AsQueryable();

            try
            {
                return context.Commonholds.AsNoTracking();
            }
            catch (Exception ex)
            {
                this.logger.LogCritical(ex, ex.Message);
                throw;
            }
        }

        public async Task<Entity.Commonhold> GetAsync(string id)
        {
            // A null or empty id returns null without a database round trip, and an unknown id
            // also yields null from FirstOrDefaultAsync.
            if (context == null || string.IsNullOrEmpty(id))
                return null;

            try
            {
                var data = await context.Commonholds.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);

                return data;
            }
            catch (Exception ex)
            {
                this.logger.LogCritical(ex, ex.Message);
                throw;
            }
        }

        #region IDisposable Support
        public void Dispose() { }
        #endregion
    }
}
