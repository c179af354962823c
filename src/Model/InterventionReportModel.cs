/*
 * Maps an intervention report with a generated key. Each report belongs to one intervention and
 * holds two kinds of material lines, listed and unlisted.
 */
using VELTADEX.Maintenance.Entities;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VELTADEX.Maintenance.API.Model
{
    public class InterventionReportModel : InterventionReport
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public override int Id { get; set; }

        public virtual InterventionModel Intervention { get; set; }
        /// <summary>
        /// Each collection pairs by convention with the InterventionReport reference on its line
        /// type.
        /// </summary>
        public virtual ICollection<InterventionMaterialModel> Materials { get; set; }
        public virtual ICollection<InterventionUnlistedMaterialModel> UnlistedMaterials { get; set; }
    }
}
