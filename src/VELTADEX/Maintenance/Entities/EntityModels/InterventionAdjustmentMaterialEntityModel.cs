/*
 * Material adjustment of an intervention with the material's Name placed beside its ids and
 * quantity.
 */
namespace VELTADEX.Maintenance.Entities.EntityModels
{
    public class InterventionAdjustmentMaterialEntityModel
    {
        public int Id { get; set; }
        public int InterventionId { get; set; }
        public int MaterialId { get; set; }
        public string Name { get; set; }
        public decimal Quantity { get; set; }
    }
}
