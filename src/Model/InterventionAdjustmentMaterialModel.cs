using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VELTADEX.Maintenance.API.Model
{
    /// <summary>
    /// Catalogue material added to an intervention when it is validated for payment.
    /// </summary>
    public class InterventionAdjustmentMaterialModel
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }
        public int InterventionId { get; set; }
        public int MaterialId { get; set; }

        [Column(TypeName = "decimal(9,2)")]
        public decimal Quantity { get; set; }

        public virtual MaterialModel Material { get; set; }
        public virtual InterventionModel Intervention { get; set; }
    }
}
