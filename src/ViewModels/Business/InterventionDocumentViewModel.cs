/*
 * Holds one intervention document upload, pairing a DocumentIndex with its image file; both are
 * marked Required, so model validation fails when either is absent.
 */
using VELTADEX.Maintenance.API.Helpers;
using VELTADEX.Maintenance.Entities.Helpers;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.ComponentModel.DataAnnotations;

namespace VELTADEX.Maintenance.API.ViewModels.Business
{
    /// <summary>
    /// Binding is done by JsonWithFilesModelBinder under the name json, which replaces the default
    /// binder for this type.
    /// </summary>
    [ModelBinder(BinderType = typeof(JsonWithFilesModelBinder), Name = "json")]
    public class InterventionDocumentViewModel
    {
        [Required]
        public DocumentIndex Index { get; set; }

        [Required]
        public IFormFile Image { get; set; }
    }
}
