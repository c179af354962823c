/*
 * Invoice data for one intervention: technician rate and observations, declared time and margin,
 * and material lines with unit prices. TechnicianRate is nullable, so a missing rate stays
 * distinct from zero.
 */
using System.Collections.Generic;

namespace VELTADEX.Maintenance.Entities.EntityModels
{
    public class InterventionInvoiceEntityModel
    {
        public int Id { get; set; }
        public string InitialObservations { get; set; }
        public decimal? TechnicianRate { get; set; }
        public string TechnicianObservations { get; set; }
        public int TimeDeclared { get; set; }
        public int TimeMargin { get; set; }
        public List<InterventionInvoiceMaterialEntityModel> Materials { get; set; }
    }
}
