/*
 * Contract for sending one email to an address, with an optional attachment.
 */
using ReservationsLib.Models.Domain;

namespace ReservationsLib.Interfaces
{
    public interface IMailService
    {
        void MailTo(string email, string subject, string body, MailAttachment attachment = null);
    }
}
