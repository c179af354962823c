namespace VELTADEX.Maintenance.Entities.EntityModels
{
    /// <summary>
    /// One row of a commonhold's intervention history; dates are "yyyy-MM-dd" text.
    /// </summary>
    public class InterventionHistoryEntityModel
    {
        public int Id { get; set; }
        public string Description { get; set; }
        public string DateStart { get; set; }
        public string DateEnd { get; set; }
        public int StatusId { get; set; }
        public string Status { get; set; }
    }
}
