/*
 * Reads, creates and updates external reports filed against interventions, and reads a JSON
 * document field out of a report by property name. Reads return untracked queries that include the
 * intervention and its technician. Writes go through Execute, which saves the shared context and
 * turns any exception into a logged, failed Result. When a userId is given, every read, update and
 * create is restricted to interventions whose technician has that ApplicationUserId, and
 * GetDocumentsAsync inherits this by calling GetAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VELTADEX.Maintenance.API.Helpers;
using VELTADEX.Maintenance.API.Model;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using Entity = VELTADEX.Maintenance.Entities;
using VELTADEX.Maintenance.API.Extensions;
using Microsoft.Extensions.Logging;

namespace VELTADEX.Maintenance.API.Services
{
    public class InterventionExternalReportService : ICRUDService<Entity.InterventionExternalReport, Entity.InterventionExternalReport>, IDisposable
    {
        private readonly ILogger logger;
        private readonly VELTADEXMaintenanceDbContext context;

        public InterventionExternalReportService(VELTADEXMaintenanceDbContext dbContext, ILogger<InterventionExternalReportService> logger)
        {
            this.context = dbContext;
            this.logger = logger;
        }

        public IQueryable<Entity.InterventionExternalReport> List(string userId = null)
        {
            if (context == null)
                return new List<Entity.InterventionExternalReport>().AsQueryable();

            try
            {
                var query = context.InterventionExternalReports
                    .Include(x => x.Intervention.Technician)
                    .AsNoTracking();

                // A null or blank userId returns every report; otherwise only reports on that
                // technician's own interventions are returned.
                if (!string.IsNullOrWhiteSpace(userId))
                {
                    query = query.Where(x => x.Intervention.Technician.ApplicationUserId == userId);
                }

                return query;
            }
            catch (Exception ex)
            {
                this.logger.LogCritical(ex, ex.Message);
                throw;
            }
        }

        public async Task<Entity.InterventionExternalReport> GetAsync(int id, string userId = null)
        {
            // A null context yields null rather than throwing, which callers see the same as not
            // found.
            if (context == null)
                return null;

            try
            {
                var query = context.InterventionExternalReports
                    .Include(x => x.Intervention.Technician)
                    .AsNoTracking();

                if (!string.IsNullOrWhiteSpace(userId))
                {
                    query = query.Where(x => x.Intervention.Technician.ApplicationUserId == userId);
                }

                var data = await query.FirstOrDefaultAsync(x => x.Id == id);

                return data;
            }
            catch (Exception ex)
            {
                this.logger.LogCritical(ex, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Looks up a public instance property whose name matches category, ignoring case, so
        /// "documents" finds Documents and "images" finds Images. Returns null when the report is
        /// missing or not visible to userId, or when no property matches. A property that is null
        /// or not a string parses as "{}" and yields an empty JObject. A string that is not a JSON
        /// object makes JObject.Parse throw, and that exception is not caught here.
        /// </summary>
        public async Task<JObject> GetDocumentsAsync(int id, string category, string userId = null)
        {
            var data = await GetAsync(id, userId);
            if (data == null)
                return null;

            Type type = data.GetType();
            System.Reflection.PropertyInfo prop = type.GetProperty(category, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.IgnoreCase);
            if (prop == null)
                return null;

            string documentsStr = prop.GetValue(data, null) as string;

            var documents = JObject.Parse(documentsStr ?? "{}");

            return documents;
        }

        public async Task<Entity.InterventionExternalReport> GetCurrentReportAsync(int interventionId, string userId = null)
        {
            if (context == null)
                return null;

            try
            {
                var query = context.InterventionExternalReports
                    .Include(x => x.Intervention.Technician)
                    .AsNoTracking();

                if (!string.IsNullOrWhiteSpace(userId))
                {
                    query = query.Where(x => x.Intervention.Technician.ApplicationUserId == userId);
                }

                // Picks the report with the latest DateStart for the intervention; for example, of
                // reports starting on day 3 and day 7 it returns the day-7 one. Returns null when
                // the intervention has no visible report.
                var data = await query
                    .Where(x => x.InterventionId == interventionId)
                    .OrderByDescending(x => x.DateStart)
                    .FirstOrDefaultAsync();

                return data;
            }
            catch (Exception ex)
            {
                this.logger.LogCritical(ex, ex.Message);
                throw;
            }
        }

        public async Task<Result> CreateAsync(Entity.InterventionExternalReport data, string userId = null)
        {
            // A positive Id marks an existing row, so creation is refused.
            if (data.Id > 0 || context == null)
            {
                return new Result(false, "Argumentos inválidos");
            }

            // A technician may only report on an intervention assigned to them.
            if (!string.IsNullOrWhiteSpace(userId) && !await context.Interventions.AnyAsync(x => x.Id == data.InterventionId && x.Technician.ApplicationUserId == userId))
            {
                return new Result(false, "Argumentos inválidos");
            }

            // Fields are copied into a new model instance rather than adding data itself. Id is
            // left unset so the database assigns it, and it is copied back onto data only when the
            // save succeeds.
            var dbData = new InterventionExternalReportModel
            {
                InterventionId = data.InterventionId,
                CreatedBy = data.CreatedBy,
                CreatedOn = data.CreatedOn,
                DateStart = data.DateStart,
                Images = data.Images,
                ModifiedBy = data.ModifiedBy,
                ModifiedOn = data.ModifiedOn,
                Observations = data.Observations,
                Documents = data.Documents
            };

            var result = await Execute(() => context.InterventionExternalReports.Add(dbData));
            if (result.Success)
            {
                data.Id = dbData.Id;
            }

            return result;
        }

        public async Task<Result> UpdateAsync(Entity.InterventionExternalReport data, string userId = null)
        {
            if (data.Id <= 0 || context == null)
            {
                return new Result(false, "Argumentos inválidos");
            }

            var result = await Execute(() =>
            {
                var query = context.InterventionExternalReports.AsQueryable();

                if (!string.IsNullOrWhiteSpace(userId))
                {
                    query = query
                        .Include(x => x.Intervention.Technician)
                        .Where(x => x.Intervention.Technician.ApplicationUserId == userId);
                }

                // The query is tracked, so the assignments below are saved by Execute. Only these
                // six fields change, and InterventionId, CreatedBy and CreatedOn keep their stored
                // values.
                var dbData = query.FirstOrDefault(x => x.Id == data.Id);
                if (dbData != null)
                {
                    dbData.DateStart = data.DateStart;
                    dbData.Observations = data.Observations;
                    dbData.ModifiedBy = data.ModifiedBy;
                    dbData.ModifiedOn = data.ModifiedOn;
                    dbData.Images = data.Images;
                    dbData.Documents = data.Documents;
                }
                else
                {
                    // Covers both a missing id and a report outside the caller's interventions;
                    // Execute turns it into a failed Result.
                    throw new InvalidOperationException("Argumentos inválidos");
                }
            });

            return result;
        }


        public (IQueryable<Entity.InterventionExternalReport>, int) Find(string commonholdId, int page = 1, int pageSize = 10, string[] sort = null, string search = null, string userId = null)
        {
            throw new NotImplementedException();
        }

        public Task<Result> DeleteAsync(int id, string userId = null)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The action and SaveChangesAsync share one try block, so any exception from either is
        /// logged as critical and returned as Result(false, message) rather than thrown.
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

        public void Dispose()
        {
        }
    }
}
