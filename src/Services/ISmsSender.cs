/*
 * Contract for sending a text message to a phone number.
 */
using System.Threading.Tasks;

namespace VELTADEX.Maintenance.API.Services
{
    public interface ISmsSender
    {
        Task SendSmsAsync(string number, string message);
    }
}
