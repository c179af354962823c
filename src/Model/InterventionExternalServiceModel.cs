/*
 * Maps an external report's service line in the same way as the material line: a generated key, a
 * value stored as decimal(9,2) and a link to its report.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using VELTADEX.Maintenance.Entities;

namespace VELTADEX.Maintenance.API.Model
{
    public class InterventionExternalServiceModel : InterventionExternalService
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public override int Id { get; set; }

        [Column(TypeName = "decimal(9,2)")]
        public override decimal Value { get => base.Value; set => base.Value = value; }
        
        /// <summary>
        /// Inverse of the report's Services collection.
        /// </summary>
        public virtual InterventionExternalReportModel InterventionExternalReport { get; set; }
    }
}
