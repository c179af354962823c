/*
 * Groups the work around external reports on an intervention, the materials and services listed on
 * each report, and the intervention's state, saving through the database context it is given. The
 * four-argument CreateAsync writes the report, then its materials, then its services, then marks
 * the intervention Completed, all in one transaction that commits only if every step succeeds. The
 * read methods fetch reports through the report service and attach the material and service rows
 * whose InterventionExternalReportId matches, or parse a report's stored Documents or Images JSON.
 * The two-argument CreateAsync writes only the report and then puts a count of open interventions
 * in RelatedData.
 */
using VELTADEX.Maintenance.API.Helpers;
using VELTADEX.Maintenance.API.Model;
using VELTADEX.Maintenance.Entities;
using VELTADEX.Maintenance.Entities.EntityModels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace VELTADEX.Maintenance.API.Services.UnitsOfWork
{
    public class InterventionExternalReportUnitOfWork : IDisposable
    {
        private ILogger<InterventionExternalReportUnitOfWork> logger;

        /// <summary>
        /// Used here only for saving, opening the transaction and disposal.
        /// </summary>
        private readonly VELTADEXMaintenanceDbContext _context;
        private readonly InterventionService interventionService;
        private readonly InterventionExternalReportService interventionExternalReportService;
        private readonly InterventionExternalMaterialService interventionExternalMaterialService;
        private readonly InterventionExternalServiceService interventionExternalServiceService;

        public InterventionExternalReportUnitOfWork(
            VELTADEXMaintenanceDbContext context,
            InterventionService interventionService,
            InterventionExternalReportService interventionExternalReportService,
            InterventionExternalMaterialService interventionExternalMaterialService,
            InterventionExternalServiceService interventionExternalServiceService,
            ILogger<InterventionExternalReportUnitOfWork> logger
        )
        {
            _context = context;
            this.interventionExternalReportService = interventionExternalReportService;
            this.interventionExternalMaterialService = interventionExternalMaterialService;
            this.interventionExternalServiceService = interventionExternalServiceService;
            this.interventionService = interventionService;

            this.logger = logger;
        }


        /// <summary>
        /// Writes the context's pending changes and returns the number of state entries written;
        /// the four-argument CreateAsync calls it after each successful step.
        /// </summary>
        public int Save()
        {
            return _context.SaveChanges();
        }

        public async Task<Result> CreateAsync(InterventionExternalReport report, IEnumerable<InterventionExternalMaterial> materials, IEnumerable<InterventionExternalService> services, string userId)
        {
            // Every write up to Commit belongs to this transaction, so a failure at any step
            // leaves none of the earlier steps written.
            using (var transaction = _context.Database.BeginTransaction())
            {
                try
                {
                    var result = await interventionExternalReportService.CreateAsync(report, userId);

                    if (result.Success)
                    {
                        // Save runs before report.Id is passed to the bulk calls, so a key the
                        // database generates on insert is set on report by then.
                        Save();

                        result = await interventionExternalMaterialService.CreateBulkAsync(report.Id, materials, userId);

                        if (result.Success)
                        {
                            Save();
                            result = await interventionExternalServiceService.CreateBulkAsync(report.Id, services, userId);
                            if (result.Success)
                            {
                                Save();
                                // A missing intervention is not an error result, yet it skips
                                // Commit, so the report, materials and services are all rolled
                                // back.
                                var intervention = await interventionService.GetAsync(report.InterventionId, userId);
                                if (intervention != null)
                                {
                                    intervention.StatusId = (int)AppEnums.EnumInterventionState.Completed;
                                    result = await interventionService.UpdateAsync(intervention, userId);
                                    if (result.Success)
                                    {
                                        transaction.Commit();
                                        return new Result(true);
                                    }
                                }
                            }
                        }
                    }
                    // Reached on any failed step or a missing intervention; the message is taken
                    // from the last result returned.
                    transaction.Rollback();
                    return new Result(false, result.Message);
                }
                catch (Exception e)
                {
                    // Any exception from a step ends here: the transaction is rolled back and the
                    // generic failure below is returned in place of the exception.
                    logger.LogError(e, "Error updating InterventionExternalReport");
                    transaction.Rollback();
                }
            }
            return new Result(false, "Error update InterventionExternalReport");
        }

        /// <summary>
        /// Returns the query without running it, so callers can filter or page it further first.
        /// </summary>
        public IQueryable<InterventionExternalReport> List(string userId = null) => interventionExternalReportService.List(userId);

        public List<InterventionExternalReportEntityModel> List(int interventionId, string userId = null)
        {
            // The reports are loaded first so their ids can filter the material and service
            // queries, each of which then runs once rather than once per report.
            var reports = interventionExternalReportService.List(userId).Where(x => x.InterventionId == interventionId).ToList();
            var reportIds = reports.Select(x => x.Id).ToList();

            var materials = interventionExternalMaterialService.List().Where(x => reportIds.Contains(x.InterventionExternalReportId)).ToList();
            var services = interventionExternalServiceService.List().Where(x => reportIds.Contains(x.InterventionExternalReportId)).ToList();

            // Grouping is done in memory: each report takes the loaded rows whose report id equals
            // its own. With no reports, both loaded lists are empty and an empty list is returned.
            var mappedReports = reports.Select(x => new InterventionExternalReportEntityModel
            {
                DateStart = x.DateStart,
                Id = x.Id,
                InterventionId = x.InterventionId,
                Observations = x.Observations,
                Materials = materials.Where(m => m.InterventionExternalReportId == x.Id).ToList(),
                Services = services.Where(s => s.InterventionExternalReportId == x.Id).ToList(),
                CreatedOn = x.CreatedOn,
                CreatedBy = x.CreatedBy
            }).ToList();

            return mappedReports;
        }

        public async Task<InterventionExternalReportEntityModel> GetAsync(int id, string userId = null)
        {
            var report = await interventionExternalReportService.GetAsync(id, userId);

            // An unknown id or a report hidden from userId gives null.
            if (report == null) return null;
            // Materials and services are read without userId; access rests on the report lookup
            // above.
            var materials = interventionExternalMaterialService.List().Where(x => x.InterventionExternalReportId == report.Id).ToList();
            var services = interventionExternalServiceService.List().Where(x => x.InterventionExternalReportId == report.Id).ToList();

            return new InterventionExternalReportEntityModel
            {
                DateStart = report.DateStart,
                Id = report.Id,
                InterventionId = report.InterventionId,
                Observations = report.Observations,
                Materials = materials,
                Services = services,
                CreatedOn = report.CreatedOn,
                CreatedBy = report.CreatedBy

            };
        }

        public async Task<JObject> GetDocumentsAsync(int reportId, string userId = null)
        {
            var data = await interventionExternalReportService.GetAsync(reportId, userId);
            if (data == null) return null;
            // A report with no stored Documents gives an empty JObject; stored text that is not a
            // JSON object makes Parse throw.
            return JObject.Parse(data.Documents ?? "{}");
        }

        public async Task<JObject> GetImagesAsync(int reportId, string userId = null)
        {
            var data = await interventionExternalReportService.GetAsync(reportId, userId);
            if (data == null) return null;
            // Same rules as GetDocumentsAsync, applied to the Images column.
            return JObject.Parse(data.Images ?? "{}");
        }

        public async Task<InterventionExternalReport> GetCurrentReportAsync(int interventionId, string userId = null)
        {
            // Passes straight through; which report counts as current is decided by the report
            // service.
            return await interventionExternalReportService.GetCurrentReportAsync(interventionId, userId);
        }

        public async Task<Result> CreateAsync(InterventionExternalReport data, string userId = null)
        {
            // The report is written by the service alone, with no transaction and no call to Save
            // here.
            var res = await interventionExternalReportService.CreateAsync(data, userId);

            if (res.Success)
            {
                // The count below only adds information: an exception in it is logged, and res is
                // still returned as the create call gave it.
                try
                {
                    // Reads the intervention without userId, unlike the Find call below, which
                    // passes it.
                    var intervention = await interventionService.GetAsync(data.InterventionId);
                    if (intervention != null)
                    {
                        var interventionHistoryQuery = interventionService.Find(intervention.CommonholdId, 1, int.MaxValue, null, null, userId);
                        if (interventionHistoryQuery.Item1 != null)
                        {
                            // Counts every intervention of the commonhold, read on one page.
                            var prevCount = interventionHistoryQuery.Item1.Count(x => x.StatusId < (int)AppEnums.EnumInterventionState.Completed);
                            // One is taken off the count and negatives are clamped: 3 open
                            // interventions give RelatedData 2, and 0 gives 0, not -1.
                            res.RelatedData = Math.Max(0, prevCount - 1);
                        }
                    }
                }
                catch (Exception e)
                {
                    logger.LogError(e.Message);
                }
            }
            return res;
        }

        public void Dispose()
        {
            // Disposes the context it was given, so anything else holding that context can't use
            // it afterwards.
            _context.Dispose();
        }
    }
}
