/*
 * The external report as the front end sends and reads it: the report's own fields plus its
 * materials and services as entity lists, so one model carries the whole report. The tests post it
 * as the "model" part of a multipart form, with the files beside it.
 */
using System;
using System.Collections.Generic;
using VELTADEX.Maintenance.Entities;

namespace VELTADEX.Maintenance.API.ViewModels.Business
{
    public class InterventionExternalReportViewModel
    {
        public int InterventionId { get; set; }
        public DateTime? DateStart { get; set; }
        public string Observations { get; set; }
        public string Documents { get; set; }
        public string Images { get; set; }
        public List<InterventionExternalMaterial> Materials { get; set; }
        public List<InterventionExternalService> Services { get; set; }
    }
}
