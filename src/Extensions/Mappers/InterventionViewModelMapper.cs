/*
 * Copies an Intervention entity into an InterventionViewModel property by property and adds the id
 * and start date of a current report that the caller supplies; a null entity gives null.
 */
using System;
using VELTADEX.Maintenance.API.ViewModels.Business;
using VELTADEX.Maintenance.Entities;

namespace VELTADEX.Maintenance.API.Extensions.Mappers
{
    public static class InterventionViewModelMapper
    {
        /// <summary>
        /// Both report arguments default to null, so a caller without a current report leaves those
        /// two fields empty.
        /// </summary>
        public static InterventionViewModel ToInterventionViewModel(Intervention x, int? currentReportId = null, DateTime? currentReportDateStart = null)
        {
            if (x == null)
            {
                return null;
            }

            return new InterventionViewModel
            {
                Id = x.Id,
                CommonholdId = x.CommonholdId,
                Contacts = x.Contacts,
                CreatedBy = x.CreatedBy,
                CreatedOn = x.CreatedOn,
                Documents = x.Documents,
                Images = x.Images,
                FullSweep = x.FullSweep,
                InitialObservations = x.InitialObservations,
                PayedOn = x.PayedOn,
                ValidatedOn = x.ValidatedOn,
                PriorityId = x.PriorityId,
                StatusId = x.StatusId,
                TechnicianId = x.TechnicianId,
                TechnicianRate = x.TechnicianRate,
                Type = x.Type,
                CurrentReportId = currentReportId,
                CurrentReportDateStart = currentReportDateStart
            };
        }
    }
}
