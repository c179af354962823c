using System;
using VELTADEX.Maintenance.Entities;

namespace VELTADEX.Maintenance.API.ViewModels.Business
{
    /// <summary>
    /// An intervention as the technicians' front end reads it, with the report under way.
    /// </summary>
    public class InterventionViewModel : Intervention
    {
        public int? CurrentReportId { get; set; }
        public DateTime? CurrentReportDateStart { get; set; }
    }
}
