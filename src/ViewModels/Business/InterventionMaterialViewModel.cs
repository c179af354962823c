/*
 * A listed material line of a report: its own id, the catalogue Material id and the quantity.
 */
namespace VELTADEX.Maintenance.API.ViewModels.Business
{
    public class InterventionMaterialViewModel
    {
        public int Id { get; set; }
        public int MaterialId { get; set; }
        public decimal Quantity { get; set; }
    }
}
