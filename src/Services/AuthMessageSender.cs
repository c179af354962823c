/*
 * Implements both the email and SMS sender interfaces with methods that send nothing and return an
 * already completed task.
 */
using System.Threading.Tasks;

namespace VELTADEX.Maintenance.API.Services
{
    public class AuthMessageSender : IEmailSender, ISmsSender
    {
        public Task SendEmailAsync(string email, string subject, string message)
        {
            return Task.FromResult(0);
        }

        public Task SendSmsAsync(string number, string message)
        {
            return Task.FromResult(0);
        }
    }
}
