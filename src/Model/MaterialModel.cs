/*
 * Maps a material with a generated integer key and a default price and cost, each stored as
 * decimal(9,2).
 */
using VELTADEX.Maintenance.Entities;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace VELTADEX.Maintenance.API.Model
{
    public class MaterialModel : Material
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public override int Id { get; set; }
        /// <summary>
        /// The overrides forward to the base properties, so they only add column types and leave
        /// storage unchanged.
        /// </summary>
        [Column(TypeName = "decimal(9,2)")]
        public override decimal DefaultPrice { get => base.DefaultPrice; set => base.DefaultPrice = value; }
        [Column(TypeName = "decimal(9,2)")]
        public override decimal DefaultCost { get => base.DefaultCost; set => base.DefaultCost = value; }
    }
}
