/*
 * Holds a single email value that model validation requires to be present and formatted as an
 * email address.
 */
using System.ComponentModel.DataAnnotations;

namespace VELTADEX.Maintenance.API.ViewModels.Account
{
    public class ExternalLoginConfirmationViewModel
    {
        [Required]
        [EmailAddress]
        public string Email { get; set; }
    }
}
