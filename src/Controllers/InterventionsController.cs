using VELTADEX.Maintenance.API.Extensions;
using VELTADEX.Maintenance.API.Extensions.Mappers;
using VELTADEX.Maintenance.API.Helpers;
using VELTADEX.Maintenance.API.Model;
using VELTADEX.Maintenance.API.Services;
using VELTADEX.Maintenance.API.Services.UnitsOfWork;
using VELTADEX.Maintenance.API.ViewModels.Business;
using VELTADEX.Maintenance.Entities;
using VELTADEX.Maintenance.Entities.EntityModels;
using VELTADEX.Maintenance.Entities.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace VELTADEX.Maintenance.API.Controllers
{
    [Route("api/[controller]")]
    [Authorize(AuthenticationSchemes = "Bearer")]
    public class InterventionsController : BaseCRUDController<Intervention, InterventionHistoryEntityModel>
    {
        /// <summary>
        /// The intervention report unit of work
        /// </summary>
        protected readonly InterventionReportUnitOfWork reportUnitOfWork;

        /// <summary>
        /// The intervention external report unit of work
        /// </summary>
        protected readonly InterventionExternalReportUnitOfWork externalReportUnitOfWork;
        /// <summary>
        /// The admin documents controller
        /// </summary>
        protected readonly AdminDocumentsController adminDocumentsController;

        [HttpPost("{intervention}/reports/{report}/{category}")]
        public async Task<IActionResult> PostDocument(IFormFile file, string category, [FromRoute(Name = "intervention")] int interventionId, [FromRoute(Name = "report")] int reportId)
        {
            try
            {
                logger.LogInformation($"Entering {GetType().Name}.Post");
                if (reportId <=0)
                {
                    return StatusCode(500, "Intervention report id is required");
                }
                return await adminDocumentsController.Post(file, category, $"{{ context: \"interventionReport\", contextid: \"{reportId}\" }}");
            }
            catch (Exception e)
            {
                logger.LogError(e.Message);
                throw;
            }
        }

        [HttpGet("{intervention}/{category}")]
        public async Task<IActionResult> ListInterventionDocuments(int intervention, string category)
        {
            try
            {
                logger.LogInformation($"Entering {GetType().Name}.List");
                return await adminDocumentsController.InternalList(
                    new DocumentIndex { Context = "intervention", ContextId = intervention.ToString() },
                    category, UserId);
            }
            catch (Exception e)
            {
                logger.LogError(e.Message);
                throw;
            }
        }

        [HttpGet("{intervention}/reports/{report}/{category}")]
        public async Task<IActionResult> ListInterventionReportDocuments(int intervention, int report, string category)
        {
            try
            {
                logger.LogInformation($"Entering {GetType().Name}.ListReport");
                return await adminDocumentsController.InternalList(
                    new DocumentIndex { Context = "interventionReport", ContextId = report.ToString() },
                    category, UserId);
            }
            catch (Exception e)
            {
                logger.LogError(e.Message);
                throw;
            }
        }


        [HttpGet("{intervention}/{category}/{id}")]
        public async Task<IActionResult> GetFromIntervention(int intervention, string category, string id)
        {
            try
            {
                logger.LogInformation($"Entering {GetType().Name}.Get");
                return await adminDocumentsController.InternalGet(
                    id, new DocumentIndex { Context = "intervention", ContextId = intervention.ToString() }, 
                    category, UserId);
            }
            catch (Exception e)
            {
                logger.LogError(e.Message);
                throw;
            }
        }

        [HttpGet("{intervention}/reports/{report}/{category}/{id}")]
        public async Task<IActionResult> GetFromInterventionReport(int intervention, int report, string category, string id)
        {
            try
            {
                logger.LogInformation($"Entering {GetType().Name}.GetReport");
                return await adminDocumentsController.InternalGet(
                    id, new DocumentIndex { Context = "interventionReport", ContextId = report.ToString() }, 
                    category, UserId);
            }
            catch (Exception e)
            {
                logger.LogError(e.Message);
                throw;
            }
        }

        [HttpGet("{intervention}/externalreports/{report}/{category}/{id}")]
        public async Task<IActionResult> GetFromInterventionExternalReport(int intervention, int report, string category, string id)
        {
            try
            {
                logger.LogInformation($"Entering {GetType().Name}.GetExternalReport");
                return await adminDocumentsController.InternalGet(
                    id, new DocumentIndex { Context = "interventionExternalReport", ContextId = report.ToString() }, 
                    category, UserId);
            }
            catch (Exception e)
            {
                logger.LogError(e.Message);
                throw;
            }
        }
    
            /// <summary>
            /// Initializes a new instance of the <see cref="InterventionsController" /> class.
            /// </summary>
            /// <param name="service">The service.</param>
            /// <param name="reportsService">The reports service.</param>
            /// <param name="userManager">The user manager.</param>
            /// <param name="logger">The logger.</param>
            public InterventionsController(
            InterventionService service,
            InterventionReportUnitOfWork reportsService,
            InterventionExternalReportUnitOfWork externalReportUnitOfWork,
            AdminDocumentsController adminDocumentsController,
            UserManager<ApplicationUser> userManager,
            Microsoft.Extensions.Logging.ILogger<InterventionsController> logger)
            : base(service, userManager, logger)
        {
            this.reportUnitOfWork = reportsService;
            this.externalReportUnitOfWork = externalReportUnitOfWork;
            this.adminDocumentsController = adminDocumentsController;
        }
        #region INTERVENTION

        /// <summary>
        /// Lists this instance.
        /// </summary>
        /// <returns>System.Collections.Generic.IEnumerable&lt;Intervention&gt;.</returns>
        [HttpGet]
        public override IActionResult List()
        {
            try
            {
                logger.LogInformation($"Entering {this.GetType().Name}.List");
                var interventions = service.List(this.UserId).ToList();

                    return Ok(interventions.Select(x =>
                    InterventionViewModelMapper.ToInterventionViewModel(x)).ToList());
                
            }
            catch (Exception e)
            {
                logger.LogError(e, "Listing intervention");
                return StatusCode(500, e.Message);
            }
        }

        [HttpGet("Find")]
        public IActionResult Find(string commonholdId, int page = 1, int pageSize = 10, [FromQuery]string[] sort = null, string search = null, bool? includePending = null)
        {
            try
            {
                logger.LogInformation($"Entering {this.GetType().Name}.Find");
                // Every match is read on one page, so that pending interventions are left out
                // before paging and counting.
                var interventions = service.Find(commonholdId, 1, int.MaxValue, sort, search, this.UserId);

                if (!includePending.HasValue || includePending.Value == false)
                {
                    interventions.Item1 = interventions.Item1.Where(x => x.StatusId >= (int)AppEnums.EnumInterventionState.Completed);
                }
                var all = interventions.Item1.ToList();
                interventions.Item2 = all.Count;
                var items = all.Skip((page - 1) * pageSize).Take(pageSize).ToList();

                return Ok(new PagedResultModel<InterventionHistoryEntityModel>
                {
                    Items = items,
                    Page = page,
                    PageSize = pageSize,
                    PageCount = interventions.Item2 > 0 ? (int)Math.Ceiling((decimal)interventions.Item2 / pageSize) : 0,
                    TotalItems = interventions.Item2
                });
            }
            catch (Exception e)
            {
                logger.LogError(e, "Finding intervention");
                return StatusCode(500, e.Message);
            }
        }

        /// <summary>
        /// Gets the specified identifier.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns>Intervention.</returns>
        [HttpGet("{id}")]
        public override async Task<IActionResult> Get(int id)
        {
            try
            {
                logger.LogInformation($"Entering {this.GetType().Name}.Get");
                var model = await service.GetAsync(id, this.UserId);
                var currentReport = await reportUnitOfWork.GetCurrentReportAsync(id, this.UserId);
                return Ok(InterventionViewModelMapper.ToInterventionViewModel(model, currentReport?.Id, currentReport?.DateStart));
            }
            catch (Exception e)
            {
                logger.LogError(e, "Fetching intervention");
                return StatusCode(500, e.Message);
            }
        }

        /// <summary>
        /// Posts the specified model.
        /// </summary>
        /// <param name="model">The model.</param>
        /// <returns>IActionResult.</returns>
        [HttpPost]
        public override async Task<IActionResult> Post([FromBody] Intervention model)
        {
            logger.LogInformation($"Entering {this.GetType().Name}.Post");
            return await base.Post(model);
        }

        /// <summary>
        /// Puts the specified identifier.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <param name="model">The model.</param>
        /// <returns>IActionResult.</returns>
        [HttpPut("{id}")]
        public override async Task<IActionResult> Put(int id, [FromBody] Intervention model)
        {
            logger.LogInformation($"Entering {this.GetType().Name}.Put");
            return await base.Put(id, model);
        }

        /// <summary>
        /// Deletes the specified identifier.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns>IActionResult.</returns>
        [HttpDelete("{id}")]
        public override async Task<IActionResult> Delete(int id)
        {
            logger.LogInformation($"Entering {this.GetType().Name}.Delete");
            return await base.Delete(id);
        }

        #endregion

        #region INTERNAL REPORT

        [HttpPost("{intervention}/reports")]
        public async Task<IActionResult> PostReport(int intervention)
        {
            try
            {
               
                logger.LogInformation($"Entering {this.GetType().Name}.PostReport");
                var model = new InterventionReport
                {
                    InterventionId = intervention,
                    CreatedOn = DateTime.Now,
                    CreatedBy = this.UserId,
                    DateStart = DateTime.Now,

                };
                var service = this.service as InterventionService;
                var parent = await service.GetAsync(intervention, this.UserId);
                if (parent == null)
                {
                    return StatusCode(204, "No intervention found");
                }
                if (parent.StatusId != 2 && parent.StatusId != 4)
                {
                    return StatusCode(403, "Intervention status does not allow new reports");
                }
                int reportId = 0;
                int pendingInterventions = 0;
                var currentReport = await reportUnitOfWork.GetCurrentReportAsync(intervention, this.UserId);
                if (currentReport != null && parent.StatusId == 4)
                {
                    reportId = currentReport.Id;
                }
                else
                {
                    var result = await reportUnitOfWork.CreateAsync(model, this.UserId);
                    if (result.Success)
                    {
                        reportId = model.Id;
                        pendingInterventions = (int)result.RelatedData; //nº of interventions pending. for api result.
                    }
                    else
                    {
                        return StatusCode(500, result.Message);
                    }
                }

                if (reportId > 0)
                {
                    var statusChange = await service.ChangeStatus(intervention, 3, this.UserId);
                    if (statusChange.Success)
                    {
                        return Ok(new { reportId, pendingInterventions });
                    }
                }
                return StatusCode(500, "An error occurred while creating intervention report");
            }
            catch (Exception e)
            {
                logger.LogError(e, "Creating intervention report");
                return StatusCode(500, e.Message);
            }
        }

        [HttpPut("{intervention}/reports/{report}/{status}")]
        public virtual async Task<IActionResult> PutReport([FromRoute]int intervention, [FromRoute]int report, [FromRoute]int status, [FromForm]IList<IFormFile> documents, [FromForm]IList<IFormFile> images, [FromForm, ModelBinder(BinderType = typeof(JsonModelBinder))]InterventionReportViewModel model)
        {
            try
            {
                logger.LogInformation($"Entering {this.GetType().Name}.PutReport");
                if (intervention != model.InterventionId)
                {
                    return StatusCode(400, "Intervention mismatch");
                }
                var parent = await service.GetAsync(intervention, this.UserId);
                if (parent == null)
                {
                    return StatusCode(404);
                }
                if (parent.StatusId < 3 || parent.StatusId > 4 || (parent.StatusId == 4 && status != (int)AppEnums.EnumInterventionState.Completed))
                {
                    return StatusCode(403, "Intervention status does not allow updates");
                }
                var existingReport = await reportUnitOfWork.GetAsync(report, this.UserId);
                if (existingReport?.InterventionId != intervention)
                {
                    return StatusCode(404);
                }
                model.Id = report;

                var now = DateTime.Now;
                var result = await reportUnitOfWork.UpdateAsync(
                    new InterventionReport
                    {
                        Id = model.Id,
                        ModifiedOn = now,
                        ModifiedBy = this.UserId,
                        DateEnd = now.Date.Add(TimeSpan.Parse(model.DateEnd)),
                        DateStart = now.Date.Add(TimeSpan.Parse(model.DateStart)),
                        Duration = model.Duration,
                        EstimatedDateEnd = now.Date.Add(TimeSpan.Parse(model.EstimatedDateEnd)),
                        EstimatedDateStart = now.Date.Add(TimeSpan.Parse(model.EstimatedDateStart)),
                        EstimatedDuration = model.EstimatedDuration,
                        InterventionId = model.InterventionId,
                        Observations = model.Observations,
                    },
                    model.Materials?.Select(x=>new InterventionMaterial { 
                        InterventionReportId = report,
                        MaterialId = x.MaterialId,
                        Quantity = x.Quantity

                    }).ToList(),
                    model.UnlistedMaterials?.Select(x => new InterventionUnlistedMaterial
                    {
                        Description = x.Name,
                        Quantity = x.Quantity,
                        InterventionReportId = report,
                        Price = x.UnitCost,
                        Cost = x.UnitCost
                    }), status,
                    model.FullSweep,
                    this.UserId
                    );
                if (result.Success)
                {
                    if (documents != null && documents.Count> 0)
                    {
                        foreach (var document in documents)
                        {
                            await adminDocumentsController.InternalPost(document, "Documents", $"{{ context: \"interventionReport\", contextid: \"{report}\" }}", this.UserId);
                        }
                    }

                    if (images != null && images.Count > 0)
                    {
                        foreach (var image in images)
                        {
                            await adminDocumentsController.InternalPost(image, "Images", $"{{ context: \"interventionReport\", contextid: \"{report}\" }}", this.UserId);
                        }
                    }
                    return Ok();
                }
                else
                {
                    return StatusCode(500, result.Message);
                }

            }
            catch (Exception e)
            {
                logger.LogError(e, "Updating intervention report");
                return StatusCode(500, e.Message);
            }
        }

        [HttpGet("{id}/reports")]
        public IActionResult ListReports(int id)
        {
            try
            {
                logger.LogInformation($"Entering {this.GetType().Name}.ListReport");


                var result = reportUnitOfWork.List(this.UserId)
                        .Where(x => x.InterventionId == id)
                        .ToList();

                return Ok(result.Select(x => new InterventionReportViewModel
                {
                    DateEnd = x.DateEnd?.ToString("yyyy-MM-dd HH:mm:ss"),
                    DateStart = x.DateStart?.ToString("yyyy-MM-dd HH:mm:ss"),
                    Duration = x.Duration,
                    Id = x.Id,
                    InterventionId = x.InterventionId
                }).ToList());

            }
            catch (Exception e)
            {
                logger.LogError(e, "Listing intervention report");
                return StatusCode(500, e.Message);
            }
        }

        [HttpGet("{intervention}/reports/{report}")]
        public async Task<IActionResult> GetReport(int intervention, int report)
        {
            try
            {
                logger.LogInformation($"Entering {this.GetType().Name}.GetReport");
                var result = await reportUnitOfWork.GetAsync(report, this.UserId);
                if (result?.InterventionId == intervention)
                {
                    return Ok(
                        new InterventionReportViewModel
                        {
                            DateEnd = result.DateEnd?.ToString("yyyy-MM-dd HH:mm:ss"),
                            DateStart = result.DateStart?.ToString("yyyy-MM-dd HH:mm:ss"),
                            Duration = result.Duration,
                            Id = result.Id,
                            InterventionId = result.InterventionId,
                            Observations = result.Observations,
                            Materials = result.Materials.Select(x=>new InterventionMaterialViewModel
                            {
                                Id = x.Id,
                                MaterialId = x.MaterialId,
                                Quantity = x.Quantity
                            }).ToList(),
                            UnlistedMaterials = result.UnlistedMaterials.Select(x=>new InterventionUnlistedMaterialViewModel
                            {
                                Id = x.Id,
                                Name = x.Description,
                                Quantity = x.Quantity,
                                UnitCost = x.Cost
                            }).ToList()
                        }
                        );
                }
                return StatusCode(404);

            }
            catch (Exception e)
            {
                logger.LogError(e, "Fetching intervention report");
                return StatusCode(500, e.Message);
            }
        }

        #endregion
        #region EXTERNAL REPORT

        [HttpPost("{intervention}/externalreports")]
        public virtual async Task<IActionResult> PostExternalReport([FromRoute]int intervention, [FromForm]IList<IFormFile> documents, [FromForm]IList<IFormFile> images, [FromForm, ModelBinder(BinderType = typeof(JsonModelBinder))]InterventionExternalReportViewModel model)
        {
            try
            {
                logger.LogInformation($"Entering {this.GetType().Name}.PostExternalReport");
                if (intervention != model.InterventionId)
                {
                    return StatusCode(400, "Intervention mismatch");
                }
                if (documents.Count == 0 && images.Count == 0)
                {
                    return StatusCode(400, "Intervention must have ate least one document and one image");
                }
                var parent = await service.GetAsync(intervention, this.UserId);
                if (parent == null)
                {
                    return StatusCode(404);
                }
                if (parent.StatusId != 2)
                {
                    return StatusCode(403, "Intervention status does not allow updates");
                }

                var time = DateTime.Now;
                var report = new InterventionExternalReport
                {
                    CreatedOn = time,
                    CreatedBy = this.UserId,
                    DateStart = model.DateStart,
                    InterventionId = model.InterventionId,
                    Observations = model.Observations,
                    Documents = model.Documents,
                    Images = model.Images,
                    
                };
                var result = await externalReportUnitOfWork.CreateAsync(
                    report,
                    model.Materials?.Select(x => new InterventionExternalMaterial
                    {
                        Id = x.Id,
                        InterventionExternalReportId = x.InterventionExternalReportId,
                        Description = x.Description,
                        Value = x.Value
                    }).ToList(),
                    model.Services?.Select(x => new InterventionExternalService
                    {
                        Id = x.Id,
                        InterventionExternalReportId = x.InterventionExternalReportId,
                        Description = x.Description,
                        Value = x.Value
                    }).ToList(),
                    this.UserId
                    );
                if (result.Success)
                {
                    if (documents != null && documents.Count > 0)
                    {
                        foreach (var document in documents)
                        {
                            await adminDocumentsController.InternalPost(document, "Documents", $"{{ context: \"interventionExternalReport\", contextid: \"{report.Id}\" }}", this.UserId);
                        }
                    }

                    if (images != null && images.Count > 0)
                    {
                        foreach (var image in images)
                        {
                            await adminDocumentsController.InternalPost(image, "Images", $"{{ context: \"interventionExternalReport\", contextid: \"{report.Id}\" }}", this.UserId);
                        }
                    }
                    return Ok();
                }
                else
                {
                    return StatusCode(500, result.Message);
                }

            }
            catch (Exception e)
            {
                logger.LogError(e, "Listing intervention report");
                return StatusCode(500, e.Message);
            }
        }

        [HttpGet("{id}/externalreports")]
        public IActionResult ListExternalReports(int id)
        {
            try
            {
                logger.LogInformation($"Entering {this.GetType().Name}.ListReport");
                

                var result = externalReportUnitOfWork.List(this.UserId)
                        .Where(x=>x.InterventionId == id)
                        .ToList();

                return Ok(result.Select(x => new InterventionReportViewModel {
                    DateStart = x.DateStart?.ToString("yyyy-MM-dd HH:mm:ss"),
                    Id = x.Id,
                    InterventionId = x.InterventionId
                }).ToList());

            }
            catch (Exception e)
            {
                logger.LogError(e, "Listing intervention external report");
                return StatusCode(500, e.Message);
            }
        }

        [HttpGet("{intervention}/externalreports/{report}")]
        public async Task<IActionResult> GetExternalReport(int intervention, int report)
        {
            try
            {
                logger.LogInformation($"Entering {this.GetType().Name}.GetReport");
                var result = await externalReportUnitOfWork.GetAsync(report, this.UserId);
                if (result?.InterventionId == intervention)
                {
                    return Ok(
                        new InterventionReportViewModel
                        {
                            DateStart = result.DateStart?.ToString("yyyy-MM-dd HH:mm:ss"),
                            Id = result.Id,
                            InterventionId = result.InterventionId,
                            Observations = result.Observations
                        }
                        );
                }
                return StatusCode(404);

            }
            catch (Exception e)
            {
                logger.LogError(e, "Fetching intervention external report");
                return StatusCode(500, e.Message);
            }
        }

        #endregion
    }
}
