/*
 * Report extended with its listed materials, which carry catalogue names, and its unlisted
 * materials.
 */
using System.Collections.Generic;

namespace VELTADEX.Maintenance.Entities.EntityModels
{
    public class InterventionReportEntityModel : InterventionReport
    {
        public List<InterventionMaterialEntityModel> Materials { get; set; }
        public List<InterventionUnlistedMaterial> UnlistedMaterials { get; set; }
    }
}
