/*
 * An unlisted material line as the front end sends it; Name and UnitCost are read back as
 * description and price.
 */
namespace VELTADEX.Maintenance.API.ViewModels.Business
{
    public class InterventionUnlistedMaterialViewModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public decimal Quantity { get; set; }
        public decimal UnitCost { get; set; }
    }
}
