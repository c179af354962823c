/*
 * Serves technician records over a bearer-protected HTTP API, handing listing and lookup by id to
 * the shared CRUD base controller and adding a lookup by identity user id. The constructor passes
 * the technician service up to the base, which the extra lookup later casts back to reach its
 * technician-specific method.
 */
using VELTADEX.Maintenance.API.Helpers;
using VELTADEX.Maintenance.API.Model;
using VELTADEX.Maintenance.API.Services;
using VELTADEX.Maintenance.Entities;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;

namespace VELTADEX.Maintenance.API.Controllers
{
    [Route("api/[controller]")]
    [Authorize(AuthenticationSchemes = "Bearer")]
    public class TechniciansController : BaseCRUDController<Technician, Technician>
    {
        public TechniciansController(TechnicianService service, UserManager<ApplicationUser> userManager, ILogger<TechniciansController> logger)
            : base(service, userManager, logger)
        {
        }

        [HttpGet]
        public override IActionResult List()
        {
            return base.List();
        }

        [HttpGet("userId/{id}")]
        public async Task<IActionResult> GetByUserId(string id)
        {
            // The cast holds because the constructor only ever passes a TechnicianService to the
            // base.
            var service = (TechnicianService)this.service;
            var data = await service.GetByUserIdAsync(id);
            // Always answers 200; with no linked technician the body is IsTechnician false and
            // Technician null, never a 404.
            return Ok(new { IsTechnician = data != null, Technician = data });
        }

        [HttpGet("{id}")]
        public override async Task<IActionResult> Get(int id)
        {
            return await base.Get(id);
        }
    }
}
