namespace VELTADEX.Maintenance.Entities
{
    /// <summary>
    /// A managed building. Its rows come from the property data outside this program.
    /// </summary>
    public class Commonhold
    {
        public virtual string Id { get; set; }

        /// <summary>
        /// Names the commonhold's folder in document storage.
        /// </summary>
        public override string ToString() => Id;
    }
}
