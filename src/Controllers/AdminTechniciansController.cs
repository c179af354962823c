/*
 * Exposes admin-only CRUD for technicians under api/admin/technicians, forwarding the standard
 * actions to the base controller. Two extra lookups cast the inherited service to
 * TechnicianService to find a technician by user id and to read a technician's email. Neither
 * lookup catches exceptions, so failures propagate out of the action.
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
    [Route("api/admin/technicians")]
    [Authorize(AuthenticationSchemes = "Bearer", Policy = "AdminOnly")]
    public class AdminTechniciansController : BaseCRUDController<Technician, Technician>
    {
        public AdminTechniciansController(TechnicianService service, UserManager<ApplicationUser> userManager, ILogger<TechniciansController> logger)
            : base(service, userManager, logger)
        {
        }

        [HttpGet("")]
        public override IActionResult List()
        {
            return base.List();
        }

        /// <summary>
        /// The literal "userId" segment makes this a two-segment route, so it does not collide with
        /// the single-segment "{id}" route.
        /// </summary>
        [HttpGet("userId/{id}")]
        public async Task<IActionResult> GetByUserId(string id)
        {
            var technician = await (service as TechnicianService).GetByUserIdAsync(id);
            // A missing technician still answers 200, with success false and a null technician,
            // rather than 404.
            return Ok(new { success = technician != null, technician });
        }

        [HttpGet("{id}/email")]
        public async Task<IActionResult> GetEmailByUserId(int id)
        {
            // The route id is parsed as an int and passed as is to GetEmailAsync.
            var email = await (service as TechnicianService).GetEmailAsync(id);
            // As with GetByUserId, a null email answers 200 with success false.
            return Ok(new { success = email != null, email });
        }

        [HttpGet("{id}")]
        public override async Task<IActionResult> Get(int id)
        {
            return await base.Get(id);
        }

        [HttpPost("")]
        public override async Task<IActionResult> Post([FromBody]Technician model)
        {
            return await base.Post(model);
        }

        [HttpPut("{id}")]
        public override async Task<IActionResult> Put(int id, [FromBody]Technician model)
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
