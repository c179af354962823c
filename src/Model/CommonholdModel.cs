/*
 * Reuses the Commonhold entity, marking its overridden Id as the key.
 */
using VELTADEX.Maintenance.Entities;
using System.ComponentModel.DataAnnotations;

namespace VELTADEX.Maintenance.API.Model
{
    public class CommonholdModel : Commonhold
    {
        [Key]
        public override string Id { get; set; }
    }
}
