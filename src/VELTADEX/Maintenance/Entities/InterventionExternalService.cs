/*
 * A service on an external report, described by text with a single value, just as a material is.
 */
namespace VELTADEX.Maintenance.Entities
{
    public class InterventionExternalService
    {
        public virtual int Id { get; set; }
        public int InterventionExternalReportId { get; set; }
        public string Description { get; set; }
        public virtual decimal Value { get; set; }
    }
}
