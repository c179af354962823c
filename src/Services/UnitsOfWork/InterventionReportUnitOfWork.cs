/*
 * Coordinates reads and writes of intervention reports across several services, using the injected
 * database context to save changes and to open transactions. UpdateAsync rewrites a report,
 * replaces its listed and unlisted materials, then sets the parent intervention's status and
 * full-sweep flag inside one transaction that commits only if every step succeeds. The read
 * methods build entity models by matching reports with their material rows and with catalogue
 * names in memory. CreateAsync adds a report and attaches a count of other pending interventions
 * in the same commonhold. Disposing this unit disposes the context.
 */
using VELTADEX.Maintenance.API.Helpers;
using VELTADEX.Maintenance.API.Model;
using VELTADEX.Maintenance.Entities;
using VELTADEX.Maintenance.Entities.EntityModels;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;


namespace VELTADEX.Maintenance.API.Services.UnitsOfWork
{
    public class InterventionReportUnitOfWork : IDisposable
    {
        ILogger<InterventionReportUnitOfWork> logger;
        /// <summary>
        /// Context whose transaction UpdateAsync opens and whose changes Save flushes; Dispose
        /// disposes it, so it must not be used after this unit is disposed.
        /// </summary>
        private readonly VELTADEXMaintenanceDbContext _context;
        private readonly InterventionService interventionService;

        private readonly InterventionReportService interventionReportService;
        private readonly InterventionMaterialService interventionMaterialService;
        private readonly InterventionUnlistedMaterialService interventionUnlistedMaterialService;
        private readonly MaterialService materialService;

        public InterventionReportUnitOfWork(
            VELTADEXMaintenanceDbContext context,
            InterventionService interventionService,
            InterventionReportService interventionReportService,
            InterventionMaterialService interventionMaterialService,
            InterventionUnlistedMaterialService interventionUnlistedMaterialService,
            MaterialService materialService,
            ILogger<InterventionReportUnitOfWork> logger)
        {
            this._context = context;

            this.interventionReportService = interventionReportService;
            this.interventionMaterialService = interventionMaterialService;
            this.interventionUnlistedMaterialService = interventionUnlistedMaterialService;

            this.interventionService = interventionService;
            this.materialService = materialService;

            this.logger = logger;
        }

        /// <summary>
        /// Returns the number of affected rows. UpdateAsync calls it before each later step so that
        /// changes from the step before are written inside the open transaction.
        /// </summary>
        public int Save()
        {
            return _context.SaveChanges();
        }

        /// <summary>
        /// Each step runs only if the step before it succeeded, and res carries the failing step's
        /// message to the final rollback. interventionStatus and fullSweep are applied to the
        /// parent intervention, not to the report.
        /// </summary>
        public async Task<Result> UpdateAsync(
            InterventionReport report, 
            IEnumerable<InterventionMaterial> materials,
            IEnumerable<InterventionUnlistedMaterial> unlistedMaterials,
            int interventionStatus,
            bool fullSweep,
            string userId)
        {
            // If the transaction is disposed without Commit, it is rolled back, so every exit path
            // other than the commit leaves the database unchanged.
            using (IDbContextTransaction transaction = this._context.Database.BeginTransaction())
            {
                try
                {
                    var res = await interventionReportService.UpdateAsync(report, null);

                    if (res.Success)
                    {
                        Save();
                        // Materials are replaced, not merged: every existing row for the
                        // report is deleted and the given list is inserted in its place.
                        res = await interventionMaterialService.DeleteBulkAsync(report.Id, userId);
                    }

                    if (res.Success)
                    {
                        Save();
                        // An empty materials list leaves the report with no listed materials
                        // after the delete above.
                        res = await interventionMaterialService.CreateBulkAsync(report.Id, materials, userId);
                    }

                    if (res.Success)
                    {
                        Save();
                        // Unlisted materials are replaced in the same way as listed ones: delete
                        // all, then insert the given list.
                        res = await interventionUnlistedMaterialService.DeleteBulkAsync(report.Id, userId);
                    }

                    if (res.Success)
                    {
                        Save();
                        res = await interventionUnlistedMaterialService.CreateBulkAsync(report.Id, unlistedMaterials, userId);
                    }

                    if (res.Success)
                    {
                        Save();
                        // The intervention is loaded only after every material change has been
                        // saved. If it is missing, all earlier steps in this transaction are
                        // undone.
                        var intervention = await interventionService.GetAsync(report.InterventionId, userId);
                        if (intervention != null)
                        {
                            intervention.StatusId = interventionStatus;
                            intervention.FullSweep = fullSweep;
                            res = await interventionService.UpdateAsync(intervention, userId);
                        }
                        else
                        {
                            transaction.Rollback();
                            return new Result(false, res.Message);
                        }
                    }

                    // Only a chain in which every step succeeded is committed; otherwise the first
                    // failing step's message is returned after the rollback.
                    if (res.Success)
                    {
                        transaction.Commit();
                        return new Result(true);
                    }
                    else
                    {
                        transaction.Rollback();
                        return new Result(false, res.Message);
                    }
                }
                catch (Exception ex)
                {
                    // An exception from any step is logged and the work is rolled back. Control
                    // then falls through to the generic failure result below, so callers get a
                    // failed Result rather than an exception.
                    logger.LogError(ex, "Error updating InterventionReport");

                    transaction.Rollback();
                }
            }

            // Reached only after the catch block.
            return new Result(false, "Error update InterventionReport");
        }

        /// <summary>
        /// Returns the service's query without running it, so callers can add filters before it
        /// executes.
        /// </summary>
        public IQueryable<InterventionReport> List(string userId = null)
        {
            return interventionReportService.List(userId);
        }

        /// <summary>
        /// Loads the reports of one intervention, then the material rows and catalogue entries they
        /// reference, and builds one model per report.
        /// </summary>
        public List<InterventionReportEntityModel> List(int interventionId, string userId = null)
        {
            var reports = interventionReportService.List(userId)
                .Where(x => x.InterventionId == interventionId)
                .ToList();
            var reportIds = reports
                .Select(x => x.Id)
                .ToList();

            // No ToList here, so this sequence is run once to collect material ids and again for
            // each report in the projection below.
            var interventionMaterials = interventionMaterialService.List(null)
                .Where(x => reportIds.Contains(x.InterventionReportId));
            var materialIds = interventionMaterials
                .Select(x => x.MaterialId)
                .ToList();
            // Only catalogue entries that are referenced are loaded. For example, rows with
            // MaterialId 4 and 7 load just materials 4 and 7, and these supply each material's
            // Name.
            var materials = materialService.List(null)
                .Where(x => materialIds.Contains(x.Id))
                .ToList();
            // Also deferred, so it is filtered again for each report below.
            var unlistedMaterials = interventionUnlistedMaterialService.List(null)
                .Where(x => reportIds.Contains(x.InterventionReportId));

            // Each report's Materials and UnlistedMaterials are taken from the sequences above by
            // matching InterventionReportId, so a report without rows gets empty lists.
            var res = reports
                .Select(x => new InterventionReportEntityModel
                {
                    DateEnd = x.DateEnd,
                    DateStart = x.DateStart,
                    Duration = x.Duration,
                    EstimatedDateEnd = x.EstimatedDateEnd,
                    EstimatedDateStart = x.EstimatedDateStart,
                    EstimatedDuration = x.EstimatedDuration,
                    Id = x.Id,
                    InterventionId = x.InterventionId,
                    Observations = x.Observations,
                    Materials = interventionMaterials
                        .Where(y => y.InterventionReportId == x.Id)
                        .AsEnumerable()
                        .Select(y => new InterventionMaterialEntityModel
                        {
                            Id = y.Id,
                            InterventionReportId = y.InterventionReportId,
                            MaterialId = y.MaterialId,
                            Name = materials.FirstOrDefault(z => z.Id == y.MaterialId).Name,
                            Quantity = y.Quantity
                        })
                        .ToList(),
                    UnlistedMaterials = unlistedMaterials
                        .Where(y => y.InterventionReportId == x.Id)
                        .Select(y => new InterventionUnlistedMaterial
                        {
                            Id = y.Id,
                            InterventionReportId = y.InterventionReportId,
                            Description = y.Description,
                            Quantity = y.Quantity,
                            Cost = y.Cost,
                            Price = y.Price,
                        })
                        .ToList(),
                    CreatedOn = x.CreatedOn,
                    CreatedBy = x.CreatedBy
                })
                .ToList();

            return res;
        }

        /// <summary>
        /// Like the document and image getters, returns null when the report is not found.
        /// </summary>
        public async Task<InterventionReportEntityModel> GetAsync(int id, string userId = null)
        {
            // Only the report lookup passes userId. The material queries below pass null and are
            // limited only by the id of the report found here.
            var interventionReport = await interventionReportService.GetAsync(id, userId);
            if (interventionReport == null)
            {
                return null;
            }

            // Both material lists are materialized once, for this single report id.
            var materials = interventionMaterialService.List(null)
                .Where(x => x.InterventionReportId == id)
                .ToList();
            var unlistedMaterials = interventionUnlistedMaterialService.List(null)
                .Where(x => x.InterventionReportId == id)
                .ToList();

            var materialIds = materials
                .Select(x => x.MaterialId)
                .ToList();

            // A material whose catalogue entry is absent gets a null Name through the ?. below.
            var catalogueMaterials = materialService.List(null)
                .Where(x => materialIds.Contains(x.Id))
                .ToList();

            // UnlistedMaterials returns the fetched entities as they are, while listed materials
            // are mapped to models that leave InterventionReportId unset.
            return new InterventionReportEntityModel
            {
                DateEnd = interventionReport.DateEnd,
                DateStart = interventionReport.DateStart,
                Duration = interventionReport.Duration,
                EstimatedDateEnd = interventionReport.EstimatedDateEnd,
                EstimatedDateStart = interventionReport.EstimatedDateStart,
                EstimatedDuration = interventionReport.EstimatedDuration,
                Id = interventionReport.Id,
                InterventionId = interventionReport.InterventionId,
                Observations = interventionReport.Observations,
                Materials = materials
                    .Select(x => new InterventionMaterialEntityModel
                    {
                        Id = x.Id,
                        MaterialId = x.MaterialId,
                        Name = catalogueMaterials.FirstOrDefault(z => z.Id == x.MaterialId)?.Name,
                        Quantity = x.Quantity
                    })
                    .ToList(),
                UnlistedMaterials = unlistedMaterials,
                CreatedOn = interventionReport.CreatedOn,
                CreatedBy = interventionReport.CreatedBy
            };
        }

        /// <summary>
        /// Documents holds JSON text. A null column parses as an empty object, so null is returned
        /// only when the report is not found. Text that is not JSON makes JObject.Parse throw.
        /// </summary>
        public async Task<JObject> GetDocumentsAsync(int reportId, string userId = null)
        {
            var interventionReport = await interventionReportService.GetAsync(reportId, userId);
            if (interventionReport == null)
            {
                return null;
            }
            return JObject.Parse(interventionReport.Documents ?? "{}");
        }

        /// <summary>
        /// Works like GetDocumentsAsync, but reads the Images column.
        /// </summary>
        public async Task<JObject> GetImagesAsync(int reportId, string userId = null)
        {
            var interventionReport = await interventionReportService.GetAsync(reportId, userId);
            if (interventionReport == null)
            {
                return null;
            }
            return JObject.Parse(interventionReport.Images ?? "{}");
        }

        public async Task<InterventionReport> GetCurrentReportAsync(int interventionId, string userId = null)
        {
            return await interventionReportService.GetCurrentReportAsync(interventionId, userId);
        }

        /// <summary>
        /// Whether creating the report succeeded decides the result. The pending-intervention
        /// lookup afterwards only sets RelatedData, and any error in it is logged without changing
        /// the outcome.
        /// </summary>
        public async Task<Result> CreateAsync(InterventionReport data, string userId = null)
        {
            var res = await interventionReportService.CreateAsync(data, userId);

            if (res.Success)
            {
                try
                {
                    // The intervention is read with a null user, while the commonhold listing
                    // below uses userId.
                    var intervention = await interventionService.GetAsync(data.InterventionId, null);
                    if (intervention != null)
                    {
                        // Every intervention of the property is read on one page, so none is
                        // left out of the count.
                        var list = interventionService.Find(intervention.CommonholdId, 1, int.MaxValue, null, null, userId);
                        if (list.Item1 != null)
                        {
                            // Counts interventions whose StatusId is below Completed, then
                            // subtracts one, with a floor of zero. For example, 3 pending gives
                            // RelatedData 2, and 1 or 0 pending gives 0.
                            var pendingInterventionsNbr = list.Item1.Count(x => x.StatusId < (int)AppEnums.EnumInterventionState.Completed);
                            //if its 0 there are no more interventions pending
                            res.RelatedData = Math.Max(0, pendingInterventionsNbr - 1);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Logs only the message, so the stack trace is lost.
                    logger.LogError(ex.Message);
                }
            }

            return res;
        }

        /// <summary>
        /// Disposes only the context; the injected services are left as they are.
        /// </summary>
        public void Dispose()
        {
            _context.Dispose();
        }
    }
}
