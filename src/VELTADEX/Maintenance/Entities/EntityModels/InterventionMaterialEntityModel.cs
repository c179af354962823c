namespace VELTADEX.Maintenance.Entities.EntityModels
{
    /// <summary>
    /// A listed material of a report with the catalogue name.
    /// </summary>
    public class InterventionMaterialEntityModel : InterventionMaterial
    {
        public string Name { get; set; }
    }
}
