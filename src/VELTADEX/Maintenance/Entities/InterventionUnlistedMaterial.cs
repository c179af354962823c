/*
 * A material from outside the catalogue used in a report. It is described by text and carries its
 * own quantity, price and cost.
 */
namespace VELTADEX.Maintenance.Entities
{
    public class InterventionUnlistedMaterial
    {
        public virtual int Id { get; set; }
        public int InterventionReportId { get; set; }
        public string Description { get; set; }
        public virtual decimal Quantity { get; set; }
        public virtual decimal Price { get; set; }
        public virtual decimal Cost { get; set; }
    }
}
