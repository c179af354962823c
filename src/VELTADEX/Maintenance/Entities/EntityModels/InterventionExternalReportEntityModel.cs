/*
 * External report extended with the intervention's initial observations plus collections of its
 * external materials and services.
 */
using System.Collections.Generic;

namespace VELTADEX.Maintenance.Entities.EntityModels
{
    public class InterventionExternalReportEntityModel : InterventionExternalReport
    {
        public string InitialObservations { get; set; }
        public IEnumerable<InterventionExternalMaterial> Materials { get; set; }
        public IEnumerable<InterventionExternalService> Services { get; set; }
    }
}
