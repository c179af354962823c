/*
 * Maps an intervention, the row that reports, adjustment materials, priority, status and
 * technician hang from. It adds two columns of its own and keeps Type out of the database.
 */
using VELTADEX.Maintenance.Entities;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VELTADEX.Maintenance.API.Model
{
    public class InterventionModel : Intervention
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public override int Id { get; set; }
        
        /// <summary>
        /// EF Core neither writes nor reads Type, so a loaded intervention keeps whatever value the
        /// object is given in code.
        /// </summary>
        [NotMapped]
        public override int Type { get; set; }

        /// <summary>
        /// decimal(5,2) caps the rate at 999.99.
        /// </summary>
        [Column(TypeName = "decimal(5,2)")]
        public override decimal? TechnicianRate { get => base.TechnicianRate; set => base.TechnicianRate = value; }

        public int TimeAdjustment { get; set; }
        public string PaymentObservations { get; set; }

        public virtual MaintenancePriorityModel Priority { get; set; }
        public virtual MaintenanceStatusModel Status { get; set; }
        public virtual TechnicianModel Technician { get; set; }
        
        public virtual ICollection<InterventionReportModel> Reports { get; set; }
        public virtual ICollection<InterventionAdjustmentMaterialModel> AdjustmentMaterials { get; set; }
    }
}
