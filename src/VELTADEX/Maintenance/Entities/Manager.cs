/*
 * A manager with a text id, a name and an ApplicationUserId.
 */
namespace VELTADEX.Maintenance.Entities
{
    public class Manager
    {
        public virtual string Id { get; set; }
        public string Name { get; set; }
        public string ApplicationUserId { get; set; }
    }
}
