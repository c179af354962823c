/*
 * Provides data access for maintenance interventions through one injected Entity Framework Core
 * context, which every method uses and Dispose releases. Read methods copy entities into flat
 * Intervention objects, and most of them can be limited to interventions whose technician has a
 * given application user id. Find builds a paged history for a commonhold from the latest report
 * of each intervention. Create, update, delete and status changes go through Execute, which saves
 * and turns exceptions into a failed Result. The two ValidatePayment overloads write status 6
 * inside a transaction, and only interventions with status 6 or above are admitted by
 * GetInterventionForInvoiceAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using VELTADEX.Maintenance.API.Helpers;
using VELTADEX.Maintenance.API.Model;
using VELTADEX.Maintenance.Entities;
using VELTADEX.Maintenance.Entities.EntityModels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace VELTADEX.Maintenance.API.Services
{
    /// <summary>
    /// InterventionService
    /// </summary>
    /// <seealso cref="VELTADEX.Maintenance.API.Services.ICRUDService{TEntity, THistory}" />
    public class InterventionService : ICRUDService<Intervention, InterventionHistoryEntityModel>, IDisposable
    {
        /// <summary>
        /// The logger.
        /// </summary>
        private readonly ILogger logger;

        /// <summary>
        /// The context.
        /// </summary>
        private readonly VELTADEXMaintenanceDbContext context;

        /// <summary>
        /// Initializes a new instance of the <see cref="InterventionService" /> class.
        /// </summary>
        /// <param name="dbContext">The database context.</param>
        /// <param name="logger">The logger.</param>
        public InterventionService(VELTADEXMaintenanceDbContext dbContext, ILogger<InterventionService> logger)
        {
            // The context is shared by every method and is disposed by Dispose, so the service
            // must not be used after it has been disposed.
            context = dbContext;
            this.logger = logger;
        }

        /// <summary>
        /// Lists all interventions for a technician.
        /// </summary>
        /// <param name="userId">The ID of the user in session.</param>
        /// <returns>
        /// All the interventions of the given technician.
        /// </returns>
        public IQueryable<Intervention> List(string userId = null)
        {
            // With no context, an empty queryable is returned instead of throwing, so callers see
            // no interventions.
            if (context == null)
            {
                return new List<Intervention>().AsQueryable();
            }

            try
            {
                // The technician is included because the user filter and the projected Type both
                // read it. AsNoTracking keeps these read-only results out of the change tracker.
                var query = context.Interventions.Include(x => x.Technician).AsNoTracking();
                // A null, empty or whitespace userId means no restriction: every intervention is
                // returned.
                if (!string.IsNullOrWhiteSpace(userId))
                {
                    query = query.Where(x => x.Technician.ApplicationUserId == userId);
                }

                // The projection builds new Intervention objects, so callers never get tracked
                // entities or the Technician navigation. Type comes from the technician when there
                // is one and is 0 otherwise. The query is deferred, so it runs when the caller
                // enumerates it, outside this try block.
                return query.Select(
                    x =>
                        new Intervention
                        {
                            CommonholdId = x.CommonholdId,
                            Contacts = x.Contacts,
                            CreatedBy = x.CreatedBy,
                            CreatedOn = x.CreatedOn,
                            Documents = x.Documents,
                            FullSweep = x.FullSweep,
                            Id = x.Id,
                            Images = x.Images,
                            InitialObservations = x.InitialObservations,
                            PayedOn = x.PayedOn,
                            PriorityId = x.PriorityId,
                            StatusId = x.StatusId,
                            TechnicianId = x.TechnicianId,
                            TechnicianRate = x.TechnicianRate,
                            Type = x.Technician != null ? x.Technician.Type : 0,
                            ValidatedOn = x.ValidatedOn
                        });
            }
            catch (Exception ex)
            {
                // Errors are logged at Critical level only when that level is enabled, and are
                // then rethrown unchanged.
                if (this.logger.IsEnabled(LogLevel.Critical))
                {
                    this.logger.LogCritical(ex, ex.Message);
                }

                throw;
            }
        }

        /// <summary>
        /// Finds the interventions of the specified commonhold.
        /// </summary>
        /// <param name="commonholdId">The commonhold identifier.</param>
        /// <param name="page">The page.</param>
        /// <param name="pageSize">Size of the page.</param>
        /// <param name="sort">The sort.</param>
        /// <param name="search">The search.</param>
        /// <param name="userId">The ID of the user in session.</param>
        /// <returns>
        /// All the interventions of the given building.
        /// </returns>
        public (IQueryable<InterventionHistoryEntityModel>, int) Find(string commonholdId, int page = 1, int pageSize = 10, string[] sort = null, string search = null, string userId = null)
        {
            try
            {
                // Converts the 1-based page into the number of rows to skip. For example, page 3
                // with pageSize 10 gives startRow 20, so items 21 to 30 are returned; page 1 gives
                // 0.
                var startRow = (page - 1) * pageSize;

                // Loads all reports of the commonhold with their intervention, status and
                // technician, then groups them by intervention in memory. From each group it keeps
                // the first report whose DateStart equals the group's latest DateStart. For
                // example, reports starting at t1 < t2 for intervention 7 yield only the t2
                // report.
                var query = context.InterventionReports
                                   .Include(x => x.Intervention)
                                   .Include(x => x.Intervention.Status)
                                   .Include(x => x.Intervention.Technician)
                                   .Where(x => x.Intervention.CommonholdId == commonholdId)
                                   .AsEnumerable()
                                   .GroupBy(x => x.InterventionId)
                                   .Select(x => x.FirstOrDefault(f => f.DateStart == x.Max(m => m.DateStart)));

                // Each row keeps the technician's application user id next to the history model,
                // so the user filter can run before the technician data is dropped. Dates are
                // formatted as yyyy-MM-dd strings, which is the form the text search matches
                // against.
                var filtered = query.Select(x => new
                {
                    Id = x.InterventionId,
                    Intervention = new InterventionHistoryEntityModel
                    {
                        Id = x.InterventionId,
                        Description = x.Intervention.InitialObservations,
                        DateStart = x.DateStart.Value.ToString("yyyy-MM-dd"),
                        DateEnd = x.DateEnd != null ? x.DateEnd.Value.ToString("yyyy-MM-dd") : null,
                        StatusId = x.Intervention.StatusId,
                        Status = x.Intervention.Status.Name
                    },
                    TechnicianId = x.Intervention.Technician.ApplicationUserId
                });

                // Only interventions assigned to this user's technician are kept when a userId is
                // given.
                if (!string.IsNullOrWhiteSpace(userId))
                {
                    filtered = filtered.Where(x => x.TechnicianId == userId);
                }

                // After this point, only the history models take part in search, sorting and
                // paging.
                var history = filtered.Select(x => x.Intervention).AsQueryable();

                if (!string.IsNullOrEmpty(search))
                {
                    // Search is split on spaces, and every term must match. For example, "done
                    // 2023" keeps only rows that contain both "done" and "2023" in at least one
                    // field.
                    var restrictions = search.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var restriction in restrictions)
                    {
                        var lower = restriction.ToLowerInvariant();
                        // A term matches when it appears in the id as text, the lowercased status
                        // name, the start date string, or the end date string when one is present.
                        // The term is lowercased first, so matching on status is case-insensitive.
                        history = history.Where(x => x.Id.ToString().Contains(lower) ||
                                                     x.Status.ToLowerInvariant().Contains(lower) ||
                                                     x.DateStart.Contains(lower) ||
                                                     x.DateEnd != null && x.DateEnd.Contains(lower));
                    }
                }

                // The sort expressions are handed to the ApplySorting helper. Without them, the
                // newest ids come first.
                if (sort != null && sort.Length > 0)
                {
                    history = history.ApplySorting(sort);
                }
                else
                {
                    history = history.OrderByDescending(x => x.Id);
                }

                // The commonhold's reports were read before grouping, so grouping, search, sort,
                // Count and Skip/Take run in memory, and the returned IQueryable wraps that list.
                var filteredList = history.ToList();
                // The count is taken before paging, so it is the total number of matching
                // interventions, which the caller can use to work out the page count.
                var count = filteredList.Count;

                // A startRow past the end of the list yields an empty page rather than an error.
                var paginated = filteredList.Skip(startRow).Take(pageSize);

                // The first tuple item is the requested page, and the second is the full matching
                // count.
                return (paginated.AsQueryable(), count);
            }
            catch (Exception ex)
            {
                if (this.logger.IsEnabled(LogLevel.Critical))
                {
                    this.logger.LogCritical(ex, ex.Message);
                }

                throw;
            }
        }

        /// <summary>
        /// Gets the specified intervention by Id.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <param name="userId">The ID of the user in session.</param>
        /// <returns>
        /// The intervention with the given Id.
        /// </returns>
        public async Task<Intervention> GetAsync(int id, string userId = null)
        {
            // The lookup goes through InternalGetAsync, so the same user restriction applies. An
            // intervention that is missing or belongs to another technician both produce null.
            var intervention = await InternalGetAsync(id, userId);
            if (intervention == null)
            {
                return null;
            }

            // Copies the tracked entity into a new Intervention with the same fields as List, so
            // both methods return the same shape. Type falls back to 0 when no technician is
            // loaded.
            return new Intervention
            {
                CommonholdId = intervention.CommonholdId,
                Contacts = intervention.Contacts,
                CreatedBy = intervention.CreatedBy,
                CreatedOn = intervention.CreatedOn,
                Documents = intervention.Documents,
                FullSweep = intervention.FullSweep,
                Id = intervention.Id,
                Images = intervention.Images,
                InitialObservations = intervention.InitialObservations,
                PayedOn = intervention.PayedOn,
                PriorityId = intervention.PriorityId,
                StatusId = intervention.StatusId,
                TechnicianId = intervention.TechnicianId,
                TechnicianRate = intervention.TechnicianRate,
                Type = intervention.Technician != null ? intervention.Technician.Type : 0,
                ValidatedOn = intervention.ValidatedOn
            };
        }

        /// <summary>
        /// Gets the documents of the intervention by category.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <param name="category">The documents category.</param>
        /// <param name="userId">The ID of the user in session.</param>
        /// <returns>
        /// The JSON of the documents of the intervention with the given Id and category.
        /// </returns>
        public async Task<JObject> GetDocumentsAsync(int id, string category, string userId = null)
        {
            // The owner check and null handling come from GetAsync, so an intervention the user
            // cannot see returns null here as well.
            var intervention = await GetAsync(id, userId);
            if (intervention == null)
            {
                return null;
            }

            // The category is matched case-insensitively against the public instance property
            // names of Intervention. For example, "documents" selects Documents. An unknown name
            // returns null.
            var prop = intervention.GetType().GetProperty(category, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (prop == null)
            {
                return null;
            }
            // A property that is not a string, or a null value, gives null here. In both cases an
            // empty JSON object is returned instead. Text that is not a JSON object makes
            // JObject.Parse throw.
            var str = prop.GetValue(intervention) as string;
            return JObject.Parse(str ?? "{}");
        }

        /// <summary>
        /// Gets the specified intervention by Id.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <param name="userId">The user identifier.</param>
        /// <returns>
        /// The intervention with the given Id.
        /// </returns>
        private async Task<InterventionModel> InternalGetAsync(int id, string userId = null)
        {
            // Returns null rather than throwing when there is no context, which GetAsync treats as
            // not found.
            if (context == null)
            {
                return null;
            }

            try
            {
                // Unlike List, this query is tracked, and it returns the entity itself with its
                // Technician loaded.
                var query = context.Interventions.Include(x => x.Technician).AsQueryable();
                if (!string.IsNullOrWhiteSpace(userId))
                {
                    query = query.Where(x => x.Technician.ApplicationUserId == userId);
                }

                // The id filter and the optional user filter are combined, so an id owned by
                // another technician returns null.
                var model = await query.FirstOrDefaultAsync(x => x.Id == id);
                return model;
            }
            catch (Exception ex)
            {
                if (this.logger.IsEnabled(LogLevel.Critical))
                {
                    this.logger.LogCritical(ex, ex.Message);
                }

                throw;
            }
        }

        /// <summary>
        /// Creates the input intervention.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="userId">The ID of the user in session.</param>
        /// <returns>
        /// The result of the intervention creation.
        /// </returns>
        public async Task<Result> CreateAsync(Intervention data, string userId = null)
        {
            // Creation requires an unsaved item, so an Id above zero is rejected, as is a missing
            // context.
            if (data.Id > 0 || context == null)
            {
                return new Result(false, "Argumentos inválidos");
            }

            // Only these fields are copied into the new entity. Documents, Images, PayedOn and
            // ValidatedOn from the input are not stored at creation.
            var model = new InterventionModel
            {
                Contacts = data.Contacts,
                CommonholdId = data.CommonholdId,
                CreatedBy = data.CreatedBy,
                CreatedOn = data.CreatedOn,
                InitialObservations = data.InitialObservations,
                PriorityId = data.PriorityId,
                StatusId = data.StatusId,
                TechnicianId = data.TechnicianId,
                TechnicianRate = data.TechnicianRate,
                FullSweep = data.FullSweep
            };

            // Add runs inside Execute, so a failed save comes back as a failed Result with the
            // exception message instead of throwing.
            var result = await Execute(() => this.context.Interventions.Add(model));
            if (result.Success)
            {
                // The id assigned during the save is written back into the caller's object, so the
                // caller can use it after a successful create.
                data.Id = model.Id;
            }

            return result;
        }

        /// <summary>
        /// Updates the input intervention.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="userId">The ID of the user in session.</param>
        /// <returns>
        /// The result of the intervention update.
        /// </returns>
        public async Task<Result> UpdateAsync(Intervention data, string userId = null)
        {
            // Update requires an existing id, so zero or a negative value is rejected before any
            // query runs.
            if (data.Id <= 0 || context == null)
            {
                return new Result(false, "Argumentos inválidos");
            }

            var result = await Execute(() =>
            {
                // The entity is loaded with its technician, because both technician rules below
                // read it. Exceptions thrown in this action reach Execute, which returns them as a
                // failed Result and skips the save.
                var model = context.Interventions.Include(x => x.Technician).FirstOrDefault(x => x.Id == data.Id);
                if (model != null)
                {
                    // A different technician cannot be set once one is assigned and StatusId is
                    // above 2. For example, assigned technician 4 with status 3 and incoming
                    // technician 5 fails. The same change at status 2 is allowed.
                    if (model.TechnicianId != null && model.TechnicianId != data.TechnicianId && model.StatusId > 2)
                    {
                        throw new InvalidOperationException("Uma intervenção não pode ter mais que um técnico envolvido.");
                    }

                    // Without a userId, every matching property of the input overwrites the
                    // entity, including null Documents or Images.
                    if (string.IsNullOrWhiteSpace(userId))
                    {
                        context.Entry(model).CurrentValues.SetValues(data);
                    }
                    else
                    {
                        // With a userId, an intervention that already has a technician can only be
                        // changed by that technician's user. The user ids are compared ignoring
                        // case.
                        if (model.TechnicianId != null && !string.Equals(model.Technician?.ApplicationUserId, userId, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidOperationException("Uma intervenção não pode ter mais que um técnico envolvido.");
                        }

                        // Only these fields are updated on this path. TechnicianRate, CommonholdId
                        // and the payment and validation fields keep their stored values.
                        model.CreatedBy = data.CreatedBy;
                        model.InitialObservations = data.InitialObservations;
                        model.StatusId = data.StatusId;
                        model.PriorityId = data.PriorityId;
                        model.FullSweep = data.FullSweep;
                        model.Contacts = data.Contacts;
                        model.TechnicianId = data.TechnicianId;
                        // Null Documents or Images mean keep the stored value here, unlike the
                        // SetValues path.
                        if (data.Documents != null)
                        {
                            model.Documents = data.Documents;
                        }

                        if (data.Images != null)
                        {
                            model.Images = data.Images;
                        }
                    }
                }
                else
                {
                    // A missing intervention is reported as a failed Result through Execute.
                    throw new InvalidOperationException("Argumentos inválidos");
                }
            });

            return result;
        }

        /// <summary>
        /// Deletes the intervention with the input identifier.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <param name="userId">The ID of the user in session.</param>
        /// <returns>
        /// The result of the intervention deletion.
        /// </returns>
        public async Task<Result> DeleteAsync(int id, string userId = null)
        {
            // An id of zero or less is rejected at once.
            if (id <= 0 || context == null)
            {
                return new Result(false, "Argumentos inválidos");
            }

            var result = await Execute(
                             () =>
                             {
                                 // A missing id is not an error: nothing is removed, the save has
                                 // no changes, and the Result is a success.
                                 var query = context.Interventions.FirstOrDefault(x => x.Id == id);
                                 if (query != null)
                                 {
                                     context.Interventions.Remove(query);
                                 }
                             });

            return result;
        }

        /// <summary>
        /// Changes the intervention status.
        /// </summary>
        /// <param name="interventionId">The interventionId.</param>
        /// <param name="statusId">The statusId.</param>
        /// <param name="userId">The ID of the user in session.</param>
        /// <returns>
        /// The result of the intervention status changing.
        /// </returns>
        public async Task<Result> ChangeStatus(int interventionId, int statusId, string userId = null)
        {
            // Both ids must be positive, so a zero or negative status is rejected before the
            // lookup.
            if (interventionId <= 0 || statusId <= 0 || context == null)
            {
                return new Result(false, "Argumentos inválidos");
            }

            var result = await Execute(() =>
                        {
                            var intervention = context.Interventions.Include(x => x.Technician).FirstOrDefault(x => x.Id == interventionId);
                            if (intervention != null)
                            {
                                // The ownership check only runs when userId is non-null and a
                                // technician is assigned. Unlike UpdateAsync, a whitespace userId
                                // still triggers it. The check is skipped for unassigned
                                // interventions, and a missing intervention leaves nothing to
                                // save, which still returns success.
                                if (intervention.TechnicianId != null && userId != null && !string.Equals(intervention.Technician.ApplicationUserId, userId, StringComparison.OrdinalIgnoreCase))
                                {
                                    throw new InvalidOperationException("Uma intervenção não pode ter mais que um técnico envolvido.");
                                }

                                // The new status is set on the tracked entity, and Execute
                                // persists it.
                                intervention.StatusId = statusId;
                            }
                        });

            return result;
        }

        /// <summary>
        /// Executes the specified action.
        /// </summary>
        /// <param name="action">The action.</param>
        /// <returns>
        /// Success when no exception was caught, otherwise returns the exception.
        /// </returns>
        private async Task<Result> Execute(Action action)
        {
            try
            {
                // The action runs synchronously before the save, so any exception it throws
                // prevents SaveChangesAsync from running.
                action();
                // Every change tracked on the shared context is saved here, not only the changes
                // made by this action.
                await context.SaveChangesAsync();
                return new Result(true);
            }
            catch (Exception ex)
            {
                if (this.logger.IsEnabled(LogLevel.Critical))
                {
                    this.logger.LogCritical(ex, ex.Message);
                }

                // Failures from the action or from the save are logged and returned as a failed
                // Result carrying the exception message. They are never rethrown.
                return new Result(false, ex.Message);
            }
        }

        /// <summary>
        /// Gets the intervention for validation.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <param name="userId">The user identifier.</param>
        /// <returns>
        /// The intervention with the given Id.
        /// </returns>
        public async Task<InterventionValidationEntityModel> GetInterventionForValidationAsync(int id, string userId = null)
        {
            // Returns null unless the intervention exists and its status is Completed. The result
            // includes its adjustment materials and every report with listed and unlisted
            // materials, projected into entity models. The userId parameter does not filter this
            // query.
            var model = await this.context
                                  .Interventions
                                  .Include(x => x.Technician)
                                  .Include(x => x.AdjustmentMaterials)
                                  .Include(x => x.Reports)
                                  .ThenInclude(x => x.Materials)
                                  .ThenInclude(x => x.Material)
                                  .Include(x => x.Reports)
                                  .ThenInclude(x => x.UnlistedMaterials)
                                  .Where(x => x.Id == id && x.StatusId == (int)AppEnums.EnumInterventionState.Completed)
                                  .Select(x => new InterventionValidationEntityModel
                                  {
                                      Id = x.Id,
                                      InitialObservations = x.InitialObservations,
                                      TechnicianRate = x.TechnicianRate,
                                      PaymentObservations = x.PaymentObservations,
                                      TimeAdjustment = x.TimeAdjustment,
                                      MaterialAdjustments = x.AdjustmentMaterials.Select(y => new InterventionAdjustmentMaterialEntityModel
                                      {
                                          Id = y.Id,
                                          InterventionId = y.InterventionId,
                                          MaterialId = y.MaterialId,
                                          Name = y.Material.Name,
                                          Quantity = y.Quantity,
                                      }).ToList(),
                                      Reports = x.Reports.Select(y => new InterventionReportEntityModel
                                      {
                                          Id = y.Id,
                                          InterventionId = y.InterventionId,
                                          CreatedBy = y.CreatedBy,
                                          CreatedOn = y.CreatedOn,
                                          DateEnd = y.DateEnd,
                                          DateStart = y.DateStart,
                                          Documents = y.Documents,
                                          Images = y.Images,
                                          Duration = y.Duration,
                                          EstimatedDateEnd = y.EstimatedDateEnd,
                                          EstimatedDateStart = y.EstimatedDateStart,
                                          EstimatedDuration = y.EstimatedDuration,
                                          ModifiedBy = y.ModifiedBy,
                                          ModifiedOn = y.ModifiedOn,
                                          Observations = y.Observations,
                                          Materials = y.Materials.Select(z => new InterventionMaterialEntityModel
                                          {
                                              Id = z.Id,
                                              InterventionReportId = z.InterventionReportId,
                                              MaterialId = z.MaterialId,
                                              Name = z.Material.Name,
                                              Quantity = z.Quantity
                                          }).ToList(),
                                          UnlistedMaterials = y.UnlistedMaterials.Select(z => new InterventionUnlistedMaterial
                                          {
                                              Id = z.Id,
                                              InterventionReportId = z.InterventionReportId,
                                              Cost = z.Cost,
                                              Description = z.Description,
                                              Price = z.Price,
                                              Quantity = z.Quantity
                                          }).ToList()
                                      }).ToList()
                                  }).FirstOrDefaultAsync();

            return model;
        }

        /// <summary>
        /// Validated the payment of the intervention.
        /// </summary>
        /// <param name="model">The models.</param>
        /// <param name="userId">The user identifier.</param>
        /// <returns>
        /// The result of the validation operation.
        /// </returns>
        public async Task<Result> ValidatePayment(InterventionValidationEntityModel model, string userId = null)
        {
            // Both saves below run in one database transaction, so a failure in the report update
            // also undoes the intervention update and the added adjustment materials.
            using (var transaction = this.context.Database.BeginTransaction())
            {
                try
                {
                    // A key-only stub is used instead of loading the row. Besides the id, it
                    // carries only the fields being written and sets StatusId to 6.
                    var intervention = new InterventionModel
                    {
                        Id = model.Id,
                        ValidatedOn = DateTime.Now,
                        TimeAdjustment = model.TimeAdjustment,
                        PaymentObservations = model.PaymentObservations,
                        StatusId = 6
                    };

                    // Only these four properties are flagged as modified on the stub. Its other
                    // properties keep default values and are not flagged.
                    this.context.Entry(intervention).Property(x => x.ValidatedOn).IsModified = true;
                    this.context.Entry(intervention).Property(x => x.TimeAdjustment).IsModified = true;
                    this.context.Entry(intervention).Property(x => x.PaymentObservations).IsModified = true;
                    this.context.Entry(intervention).Property(x => x.StatusId).IsModified = true;

                    // Each submitted adjustment is added as a new row for this intervention. Ids
                    // from the input are not copied, so existing adjustments are not updated here.
                    this.context.InterventionAdjustmentMaterials.AddRange(model.MaterialAdjustments.Select(x => new InterventionAdjustmentMaterialModel
                    {
                        InterventionId = model.Id,
                        MaterialId = x.MaterialId,
                        Quantity = x.Quantity
                    }).ToArray());

                    // This first save writes the intervention and the adjustments before the
                    // reports are attached, inside the same transaction.
                    this.context.SaveChanges();

                    // The submitted reports are rebuilt as entities carrying their existing ids.
                    // ModifiedBy is set to the calling user, and ModifiedOn to the current local
                    // time.
                    var reports = model.Reports.Select(x => new InterventionReportModel
                    {
                        Id = x.Id,
                        InterventionId = x.InterventionId,
                        DateStart = x.DateStart,
                        DateEnd = x.DateEnd,
                        Duration = x.Duration,
                        ModifiedBy = userId,
                        ModifiedOn = DateTime.Now,
                        Observations = x.Observations,
                        Materials = x.Materials.Select(y => new InterventionMaterialModel
                        {
                            Id = y.Id,
                            InterventionReportId = y.InterventionReportId,
                            MaterialId = y.MaterialId,
                            Quantity = y.Quantity
                        }).ToList(),
                        UnlistedMaterials = x.UnlistedMaterials.Select(y => new InterventionUnlistedMaterialModel
                        {
                            Id = y.Id,
                            Cost = y.Cost,
                            Description = y.Description,
                            InterventionReportId = y.InterventionReportId,
                            Price = y.Price,
                            Quantity = y.Quantity
                        }).ToList()
                    });

                    // The Select above is deferred, so the report entities are created as this
                    // loop enumerates them.
                    foreach (var report in reports)
                    {
                        // Attach starts tracking the report and its material collections without
                        // loading them from the database.
                        this.context.Attach(report);

                        this.context.Entry(report).Property(x => x.DateStart).IsModified = true;
                        this.context.Entry(report).Property(x => x.DateEnd).IsModified = true;
                        this.context.Entry(report).Property(x => x.Duration).IsModified = true;
                        this.context.Entry(report).Property(x => x.ModifiedBy).IsModified = true;
                        this.context.Entry(report).Property(x => x.ModifiedOn).IsModified = true;
                        this.context.Entry(report).Property(x => x.Observations).IsModified = true;
                        // Only the listed report columns and the two collections are flagged.
                        // Other report columns, such as Documents and Images, are not flagged.
                        this.context.Entry(report).Collection(x => x.Materials).IsModified = true;
                        this.context.Entry(report).Collection(x => x.UnlistedMaterials).IsModified = true;

                        // Materials with a positive id are existing rows and are marked Modified.
                        // Items with Id 0 are left in the state Attach gave them.
                        foreach (var material in report.Materials.Where(x => x.Id > 0))
                        {
                            this.context.Entry(material).State = EntityState.Modified;
                        }

                        foreach (var material in report.UnlistedMaterials.Where(x => x.Id > 0))
                        {
                            this.context.Entry(material).State = EntityState.Modified;
                        }
                    }

                    // The second save writes the report and material changes before the
                    // transaction is committed.
                    await this.context.SaveChangesAsync();

                    // Commit happens only after both saves succeed. Any exception goes to the
                    // rollback below instead.
                    transaction.Commit();
                    return new Result(true);
                }
                catch (Exception ex)
                {
                    // Any failure is rolled back and returned as a failed Result with the message.
                    // Unlike Execute, nothing is logged.
                    transaction.Rollback();
                    return new Result(false, ex.Message);
                }
            }
        }

        /// <summary>
        /// Gets the external intervention for validation.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <param name="userId">The user identifier.</param>
        /// <returns>
        /// The intervention with the given Id.
        /// </returns>
        public async Task<InterventionExternalReportEntityModel> GetExternalInterventionForValidationAsync(int id, string userId = null)
        {
            // Looks up the external report by intervention id and returns null unless the
            // intervention's status is Completed. The userId parameter does not filter this query.
            var model = await this.context
                                    .InterventionExternalReports
                                    .Include(x => x.Intervention)
                                    .Include(x => x.Materials)
                                    .Include(x => x.Services)
                                    .Where(x => x.InterventionId == id && x.Intervention.StatusId == (int)AppEnums.EnumInterventionState.Completed)
                                    .Select(x => new InterventionExternalReportEntityModel
                                    {
                                        Id = x.Id,
                                        InterventionId = x.InterventionId,
                                        InitialObservations = x.Intervention.InitialObservations,
                                        CreatedBy = x.CreatedBy,
                                        CreatedOn = x.CreatedOn,
                                        DateStart = x.DateStart,
                                        Documents = x.Documents,
                                        Images = x.Images,
                                        Observations = x.Observations,
                                        Materials = x.Materials.Cast<InterventionExternalMaterial>(),
                                        Services = x.Services.Cast<InterventionExternalService>()
                                    }).FirstOrDefaultAsync();

            return model;
        }

        /// <summary>
        /// Validated the payment of the intervention.
        /// </summary>
        /// <param name="model">The models.</param>
        /// <param name="userId">The user identifier.</param>
        /// <returns>
        /// The result of the validation operation.
        /// </returns>
        public async Task<Result> ValidatePayment(InterventionExternalReportEntityModel model, string userId = null)
        {
            // Follows the same transactional pattern as the other ValidatePayment overload, but
            // for an external report, and it writes no adjustment materials.
            using (var transaction = this.context.Database.BeginTransaction())
            {
                try
                {
                    // The key-only stub flags only ValidatedOn and StatusId. StatusId is set to 6,
                    // as in the other overload.
                    var intervention = new InterventionModel
                    {
                        Id = model.InterventionId,
                        ValidatedOn = DateTime.Now,
                        StatusId = 6
                    };
                    this.context.Entry(intervention).Property(x => x.ValidatedOn).IsModified = true;
                    this.context.Entry(intervention).Property(x => x.StatusId).IsModified = true;

                    // The intervention change is saved first, inside the transaction, before the
                    // external report is attached.
                    this.context.SaveChanges();

                    // The report stub carries its id, the submitted observations and ModifiedBy,
                    // and both collections with their ids. ModifiedBy comes from the model rather
                    // than from userId.
                    var report = new InterventionExternalReportModel
                    {
                        Id = model.Id,
                        Materials = model.Materials.Select(x => new InterventionExternalMaterialModel
                        {
                            Id = x.Id,
                            Description = x.Description,
                            InterventionExternalReportId = x.InterventionExternalReportId,
                            Value = x.Value
                        }).ToList(),
                        ModifiedBy = model.ModifiedBy,
                        ModifiedOn = DateTime.Now,
                        Services = model.Services.Select(x => new InterventionExternalServiceModel
                        {
                            Id = x.Id,
                            Description = x.Description,
                            InterventionExternalReportId = x.InterventionExternalReportId,
                            Value = x.Value
                        }).ToList(),
                        Observations = model.Observations
                    };

                    // Attach tracks the report and its collections without a database read.
                    this.context.Attach(report);

                    this.context.Entry(report).Property(x => x.ModifiedBy).IsModified = true;
                    this.context.Entry(report).Property(x => x.ModifiedOn).IsModified = true;
                    this.context.Entry(report).Property(x => x.Observations).IsModified = true;
                    // Only the modification fields, the observations and the two collections are
                    // flagged on the report itself.
                    this.context.Entry(report).Collection(x => x.Materials).IsModified = true;
                    this.context.Entry(report).Collection(x => x.Services).IsModified = true;
                    // Items with a positive id are existing materials or services and are marked
                    // Modified.
                    foreach (var material in report.Materials.Where(x => x.Id > 0))
                    {
                        this.context.Entry(material).State = EntityState.Modified;
                    }

                    foreach (var material in report.Services.Where(x => x.Id > 0))
                    {
                        this.context.Entry(material).State = EntityState.Modified;
                    }

                    // The report changes are saved before the commit. If this fails, the
                    // intervention update from the first save is rolled back too.
                    await this.context.SaveChangesAsync();

                    transaction.Commit();
                    return new Result(true);
                }
                catch (Exception ex)
                {
                    // A rollback leaves both the intervention and the report unchanged, and the
                    // exception message is returned in the Result.
                    transaction.Rollback();
                    return new Result(false, ex.Message);
                }
            }
        }

        /// <summary>
        /// Gets the intervention for invoice.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <param name="userId">The user identifier.</param>
        /// <returns>
        /// The intervention with the given Id.
        /// </returns>
        public async Task<InterventionInvoiceEntityModel> GetInterventionForInvoiceAsync(int id, string userId = null)
        {
            // Admits only interventions with status 6 or above, which includes those set by
            // ValidatePayment. After AsAsyncEnumerable, the projection runs in memory on the
            // loaded graph. Report observations are joined with CRLF, and TimeDeclared is the sum
            // of report durations. Materials lists adjustments first, then listed report materials
            // priced at the material's default price, then unlisted ones at their own price. For
            // example, 2 adjustments, 3 listed and 1 unlisted give 6 lines in that order. Returns
            // null when no intervention qualifies.
            var model = await this.context
                                  .Interventions
                                  .Include(x => x.Technician)
                                  .Include(x => x.AdjustmentMaterials)
                                  .ThenInclude(x => x.Material)
                                  .Include(x => x.Reports)
                                  .ThenInclude(x => x.Materials)
                                  .ThenInclude(x => x.Material)
                                  .Include(x => x.Reports)
                                  .ThenInclude(x => x.UnlistedMaterials)
                                  .Where(x => x.Id == id && x.StatusId >= 6)
                                  .AsAsyncEnumerable()
                                  .Select(x => new InterventionInvoiceEntityModel
                                  {
                                      Id = x.Id,
                                      InitialObservations = x.InitialObservations,
                                      TechnicianRate = x.TechnicianRate,
                                      TechnicianObservations = string.Join("\r\n", x.Reports.Select(y => y.Observations)),
                                      TimeDeclared = x.Reports.Sum(y => y.Duration),
                                      TimeMargin = x.TimeAdjustment,
                                      Materials = x.AdjustmentMaterials.Select(y => new InterventionInvoiceMaterialEntityModel
                                                  {
                                                      Name = y.Material.Name,
                                                      Quantity = y.Quantity,
                                                      UnitPrice = y.Material.DefaultPrice
                                                  })
                                                  .Concat(x.Reports.SelectMany(y => y.Materials).Select(z => new InterventionInvoiceMaterialEntityModel
                                                  {
                                                      Name = z.Material.Name,
                                                      Quantity = z.Quantity,
                                                      UnitPrice = z.Material.DefaultPrice
                                                  })).Concat(x.Reports.SelectMany(y => y.UnlistedMaterials).Select(z => new InterventionInvoiceMaterialEntityModel
                                                  {
                                                      Name = z.Description,
                                                      Quantity = z.Quantity,
                                                      UnitPrice = z.Price
                                                  })).ToList()
                                  }).FirstOrDefaultAsync();

            return model;
        }

        /// <summary>
        /// Disposes the shared context, which ends every later call on this service.
        /// </summary>
        public void Dispose()
        {
            this.context.Dispose();
        }
    }
}
