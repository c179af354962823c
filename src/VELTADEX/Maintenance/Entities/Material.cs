/*
 * A catalogue material; the invoice test bills it at DefaultPrice (20), not DefaultCost (12).
 */
namespace VELTADEX.Maintenance.Entities
{
    public class Material
    {
        public virtual int Id { get; set; }
        public string Name { get; set; }
        public virtual decimal DefaultPrice { get; set; }
        public virtual decimal DefaultCost { get; set; }
    }
}
