/*
 * Maps a manager keyed by a string Id rather than an integer.
 */
using System.ComponentModel.DataAnnotations;
using VELTADEX.Maintenance.Entities;

namespace VELTADEX.Maintenance.API.Model
{
    public class ManagerModel : Manager
    {
        [Key]
        public override string Id { get; set; }
    }
}
