/*
 * One catalogue material used in a report: the report id, the Material id and the quantity.
 */
namespace VELTADEX.Maintenance.Entities
{
    public class InterventionMaterial
    {
        public virtual int Id { get; set; }
        public int InterventionReportId { get; set; }
        public int MaterialId { get; set; }
        public virtual decimal Quantity { get; set; }
    }
}
