/*
 * Technician kinds, stored in Technician.Type as an int: Normal is 0, Outsourcing 1.
 */
namespace VELTADEX.Maintenance.Entities
{
    public enum TecnicianType
    {
        Normal,
        Outsourcing
    }
}
