/*
 * Holds one maintenance intervention: the commonhold it concerns, its priority and status by id,
 * an optional assigned technician and rate, and its creation, validation and payment dates.
 */
using System;

namespace VELTADEX.Maintenance.Entities
{
    public class Intervention
    {
        public virtual int Id { get; set; }
        public virtual int Type { get; set; }
        public virtual decimal? TechnicianRate { get; set; }
        public string CommonholdId { get; set; }
        public string Contacts { get; set; }
        public string CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public string Documents { get; set; }
        public string Images { get; set; }
        public bool FullSweep { get; set; }
        public string InitialObservations { get; set; }
        public DateTime? PayedOn { get; set; }
        public DateTime? ValidatedOn { get; set; }
        public int PriorityId { get; set; }
        /// <summary>
        /// The admin tests treat 5 as finished work waiting for validation and 6 as paid.
        /// </summary>
        public int StatusId { get; set; }
        public int? TechnicianId { get; set; }
    }
}
