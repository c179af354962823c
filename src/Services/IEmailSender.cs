/*
 * Contract for sending an email with a subject and message body.
 */
using System.Threading.Tasks;

namespace VELTADEX.Maintenance.API.Services
{
    public interface IEmailSender
    {
        Task SendEmailAsync(string email, string subject, string message);
    }
}
