namespace VELTADEX.Maintenance.Entities
{
    /// <summary>
    /// Options holds JSON text with the display settings of the status.
    /// </summary>
    public class MaintenanceStatus
    {
        public virtual int Id { get; set; }
        public string Name { get; set; }
        public string Options { get; set; }
    }
}
