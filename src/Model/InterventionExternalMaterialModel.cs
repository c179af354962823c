/*
 * Maps an external report's material line to a table, with a generated key, a fixed-precision
 * value and a link to its report.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using VELTADEX.Maintenance.Entities;

namespace VELTADEX.Maintenance.API.Model
{
    public class InterventionExternalMaterialModel : InterventionExternalMaterial
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public override int Id { get; set; }

        /// <summary>
        /// decimal(9,2) keeps two decimals and up to seven integer digits, so values up to
        /// 9999999.99 fit.
        /// </summary>
        [Column(TypeName = "decimal(9,2)")]
        public override decimal Value { get => base.Value; set => base.Value = value; }
        
        public virtual InterventionExternalReportModel InterventionExternalReport { get; set; }
    }
}
