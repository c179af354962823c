namespace VELTADEX.Maintenance.Entities.Helpers
{
    /// <summary>
    /// Names the record whose Documents or Images column holds a file index: Context is
    /// "Intervention", "InterventionReport" or "InterventionExternalReport", ContextId its id.
    /// </summary>
    public class DocumentIndex
    {
        public string Context { get; set; }
        public string ContextId { get; set; }
    }
}
