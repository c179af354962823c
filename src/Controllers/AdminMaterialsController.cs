/*
 * Exposes admin-only CRUD for materials under api/admin/materials; each action only re-declares
 * its route and forwards to the base controller unchanged, so all behaviour, including error
 * handling, comes from the base.
 */
using VELTADEX.Maintenance.API.Model;
using VELTADEX.Maintenance.API.Services;
using VELTADEX.Maintenance.Entities;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;

namespace VELTADEX.Maintenance.API.Controllers
{
    [Route("api/admin/materials")]
    [Authorize(AuthenticationSchemes = "Bearer", Policy = "AdminOnly")]
    public class AdminMaterialsController : BaseCRUDController<Material, Material>
    {
        /// <summary>
        /// The MaterialService given here becomes the base controller's service for every action.
        /// </summary>
        public AdminMaterialsController(MaterialService service, UserManager<ApplicationUser> userManager, ILogger<AdminMaterialsController> logger)
            : base(service, userManager, logger)
        {
        }

        [HttpGet("")]
        public override IActionResult List()
        {
            return base.List();
        }

        [HttpGet("{id}")]
        public override async Task<IActionResult> Get(int id)
        {
            return await base.Get(id);
        }

        [HttpPost("")]
        public override async Task<IActionResult> Post([FromBody]Material model)
        {
            return await base.Post(model);
        }

        /// <summary>
        /// Unlike the intervention controller, id assignment and error handling here are left
        /// entirely to the base.
        /// </summary>
        [HttpPut("{id}")]
        public override async Task<IActionResult> Put(int id, [FromBody]Material model)
        {
            return await base.Put(id, model);
        }

        [HttpDelete("{id}")]
        public override async Task<IActionResult> Delete(int id)
        {
            return await base.Delete(id);
        }
    }
}
