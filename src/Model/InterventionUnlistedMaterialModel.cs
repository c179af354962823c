/*
 * Maps a material line that has no Material navigation, so it stores its own quantity, price and
 * cost on the report.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;
using VELTADEX.Maintenance.Entities;

namespace VELTADEX.Maintenance.API.Model
{
    public class InterventionUnlistedMaterialModel : InterventionUnlistedMaterial
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public override int Id { get; set; }

        /// <summary>
        /// Quantity keeps four decimals, up to 99999.9999. Price and Cost keep two decimals, up to
        /// 9999999.99.
        /// </summary>
        [Column(TypeName = "decimal(9,4)")]
        public override decimal Quantity { get => base.Quantity; set => base.Quantity = value; }
        [Column(TypeName = "decimal(9,2)")]
        public override decimal Price { get => base.Price; set => base.Price = value; }
        [Column(TypeName = "decimal(9,2)")]
        public override decimal Cost { get => base.Cost; set => base.Cost = value; }
        
        public virtual InterventionReportModel InterventionReport { get; set; }
    }
}
