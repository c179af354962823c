using System.Collections.Generic;

namespace VELTADEX.Maintenance.API.ViewModels.Business
{
    /// <summary>
    /// A report as the technicians' front end sends and reads it: times are "HH:mm:ss" text when
    /// sent, "yyyy-MM-dd HH:mm:ss" when read.
    /// </summary>
    public class InterventionReportViewModel
    {
        public int Id { get; set; }
        public int InterventionId { get; set; }
        public string DateStart { get; set; }
        public string DateEnd { get; set; }
        public int Duration { get; set; }
        public string EstimatedDateStart { get; set; }
        public string EstimatedDateEnd { get; set; }
        public int EstimatedDuration { get; set; }
        public string Observations { get; set; }
        public bool FullSweep { get; set; }
        public List<InterventionMaterialViewModel> Materials { get; set; }
        public List<InterventionUnlistedMaterialViewModel> UnlistedMaterials { get; set; }
    }
}
