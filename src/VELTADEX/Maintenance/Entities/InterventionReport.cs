/*
 * One work report on an intervention: actual and estimated start, end and duration, observations,
 * attachments, and who created and last changed it. Listed and unlisted materials refer to it by
 * id. The tests save one with 90 declared minutes, which the invoice reads back as timeDeclared.
 */
using System;

namespace VELTADEX.Maintenance.Entities
{
    public class InterventionReport
    {
        public virtual int Id { get; set; }
        public int InterventionId { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? CreatedOn { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public DateTime? DateStart { get; set; }
        public DateTime? DateEnd { get; set; }
        public int Duration { get; set; }
        public DateTime? EstimatedDateStart { get; set; }
        public DateTime? EstimatedDateEnd { get; set; }
        public int EstimatedDuration { get; set; }
        public string Observations { get; set; }
        public string Documents { get; set; }
        public string Images { get; set; }
    }
}
