/*
 * Validation view of an intervention: initial and payment observations, a nullable technician
 * rate, a time adjustment, catalogue material adjustments, and the reports with their materials.
 */
using System.Collections.Generic;

namespace VELTADEX.Maintenance.Entities.EntityModels
{
    public class InterventionValidationEntityModel
    {
        public int Id { get; set; }
        public string InitialObservations { get; set; }
        public decimal? TechnicianRate { get; set; }
        public string PaymentObservations { get; set; }
        public int TimeAdjustment { get; set; }
        public List<InterventionAdjustmentMaterialEntityModel> MaterialAdjustments { get; set; }
        public List<InterventionReportEntityModel> Reports { get; set; }
    }
}
