/*
 * Maps an external report to a table with a generated key, linking it to one intervention and to
 * its material and service lines.
 */
using VELTADEX.Maintenance.Entities;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VELTADEX.Maintenance.API.Model
{
    public class InterventionExternalReportModel : InterventionExternalReport
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public override int Id { get; set; }
        
        public virtual InterventionModel Intervention { get; set; }

        /// <summary>
        /// EF Core pairs each of these collections by convention with the
        /// InterventionExternalReport reference on its line type.
        /// </summary>
        public virtual ICollection<InterventionExternalMaterialModel> Materials { get; set; }

        public virtual ICollection<InterventionExternalServiceModel> Services { get; set; }
    }
}
