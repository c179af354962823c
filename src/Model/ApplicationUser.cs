/*
 * Extends the Identity user record with an Active flag stored alongside it.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Identity;

namespace VELTADEX.Maintenance.API.Model
{
    public class ApplicationUser : IdentityUser
    {
        public bool Active { get; set; }
    }
}
