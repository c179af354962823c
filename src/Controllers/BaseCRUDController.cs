using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.Extensions.Logging;
using VELTADEX.Maintenance.API.Model;
using VELTADEX.Maintenance.API.Services;

namespace VELTADEX.Maintenance.API.Controllers
{
    /// <summary>
    /// CRUD actions over an ICRUDService; subclasses attach the routes. List is not scoped to a
    /// user; writes pass the signed-in user's id to the service.
    /// </summary>
    public abstract class BaseCRUDController<TModel, TFindModel> : Controller
        where TModel : class
        where TFindModel : class
    {
        protected readonly ICRUDService<TModel, TFindModel> service;
        protected readonly UserManager<ApplicationUser> userManager;
        protected readonly ILogger logger;

        protected BaseCRUDController(ICRUDService<TModel, TFindModel> service, UserManager<ApplicationUser> userManager, ILogger logger)
        {
            this.service = service;
            this.userManager = userManager;
            this.logger = logger;
        }

        protected string UserId => userManager.GetUserId(User);

        [NotRoutedUnlessOverridden]
        public virtual IActionResult List()
        {
            return Ok(service.List().ToList());
        }

        [NotRoutedUnlessOverridden]
        public virtual async Task<IActionResult> Get(int id)
        {
            return Ok(await service.GetAsync(id));
        }

        /// <summary>
        /// On success RelatedData carries the new id.
        /// </summary>
        [NotRoutedUnlessOverridden]
        public virtual async Task<IActionResult> Post(TModel model)
        {
            var result = await service.CreateAsync(model, UserId);
            if (result.Success)
            {
                result.RelatedData = typeof(TModel).GetProperty("Id").GetValue(model);
            }

            return Ok(result);
        }

        /// <summary>
        /// The route id always overrides any Id in the body.
        /// </summary>
        [NotRoutedUnlessOverridden]
        public virtual async Task<IActionResult> Put(int id, TModel model)
        {
            typeof(TModel).GetProperty("Id").SetValue(model, id);
            return Ok(await service.UpdateAsync(model, UserId));
        }

        [NotRoutedUnlessOverridden]
        public virtual async Task<IActionResult> Delete(int id)
        {
            return Ok(await service.DeleteAsync(id, UserId));
        }
    }

    /// <summary>
    /// Drops a base action that a controller does not override, so that it gets no route of the
    /// controller's own; an override does not inherit this attribute and keeps its route.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class NotRoutedUnlessOverriddenAttribute : Attribute, IActionModelConvention
    {
        public void Apply(ActionModel action)
        {
            action.Controller.Actions.Remove(action);
        }
    }
}
