using ReservationsLib.Interfaces;
using System.Security.Cryptography.X509Certificates;
using ReservationsLib.Models.Domain;
using ReservationsLib.Models.Settings;

namespace ReservationsLib.Services
{
    public class MailService : IMailService
    {
        /// <summary>
        /// Does nothing with any of its arguments.
        /// </summary>
        public void MailTo(string email, string subject, string body, MailAttachment attachment = null)
        {

        }

        /// <summary>
        /// Defines whether SSL certificate can be validated.
        /// </summary>
        public bool ServerCertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // Always returns false, so any TLS handshake that uses this callback is rejected.
            return false;
        }
    }
}
