/*
 * Maps a listed material used on an intervention report, linking a MaterialModel row to an
 * InterventionReportModel with a quantity.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;
using VELTADEX.Maintenance.Entities;

namespace VELTADEX.Maintenance.API.Model
{
    public class InterventionMaterialModel : InterventionMaterial
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public override int Id { get => base.Id; set => base.Id = value; }

        [Column(TypeName = "decimal(9,2)")]
        public override decimal Quantity { get => base.Quantity; set => base.Quantity = value; }
        
        public virtual MaterialModel Material { get; set; }
        public virtual InterventionReportModel InterventionReport { get; set; }
    }
}
