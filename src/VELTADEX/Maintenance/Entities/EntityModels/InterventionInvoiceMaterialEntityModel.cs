/*
 * One invoice material line with name, quantity and unit price.
 */
namespace VELTADEX.Maintenance.Entities.EntityModels
{
    public class InterventionInvoiceMaterialEntityModel
    {
        public string Name { get; set; }
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
    }
}
