namespace VELTADEX.Maintenance.Entities
{
    /// <summary>
    /// Options holds JSON text with the display settings of the priority.
    /// </summary>
    public class MaintenancePriority
    {
        public virtual int Id { get; set; }
        public string Name { get; set; }
        public string Options { get; set; }
    }
}
