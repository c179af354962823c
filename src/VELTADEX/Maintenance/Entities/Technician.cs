namespace VELTADEX.Maintenance.Entities
{
    /// <summary>
    /// Type holds a TecnicianType value; ApplicationUserId links the sign-in account.
    /// </summary>
    public class Technician
    {
        public virtual int Id { get; set; }
        public string Name { get; set; }
        public decimal Rate { get; set; }
        public int Type { get; set; }
        public string ApplicationUserId { get; set; }
    }
}
