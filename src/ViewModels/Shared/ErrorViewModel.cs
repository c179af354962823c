/*
 * Carries an error name and its description back to the caller.
 */
namespace VELTADEX.Maintenance.API.ViewModels.Shared
{
    public class ErrorViewModel
    {
        public string Error { get; set; }
        public string ErrorDescription { get; set; }
    }
}
