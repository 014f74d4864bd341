/*
 * Builds a MIME mail from the configured sender to one recipient, with an HTML body and an
 * optional attachment, and sends it over a new SMTP connection on each call. The certificate
 * callback below is attached to that client before it connects.
 */
using ReservationsLib.Interfaces;
using System.Security.Cryptography.X509Certificates;
using ReservationsLib.Models.Domain;
using ReservationsLib.Models.Settings;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace ReservationsLib.Services
{
    public class MailService : IMailService
    {
        private readonly AppSettings _appSettings;

        public MailService(AppSettings appSettings)
        {
            _appSettings = appSettings;
        }

        /// <summary>
        /// Sends an HTML mail through the SMTP server that the settings name, with the attachment
        /// when one is given. A server that cannot be reached throws.
        /// </summary>
        public void MailTo(string email, string subject, string body, MailAttachment attachment = null)
        {
            var message = new MimeMessage();
            // MailboxAddress.Parse throws on a malformed address, before any connection is opened.
            message.From.Add(MailboxAddress.Parse(_appSettings.MailSender));
            message.To.Add(MailboxAddress.Parse(email));
            message.Subject = subject;

            var builder = new BodyBuilder { HtmlBody = body };
            if (attachment != null)
            {
                var contentType = ContentType.Parse(attachment.ContentType);
                // The content-type parameter is added only when a name is given;
                // CreateReservationsCSV supplies charset with utf-8.
                if (attachment.Parametername != null)
                    contentType.Parameters.Add(attachment.Parametername, attachment.ParameterInfo);
                builder.Attachments.Add(attachment.FileName, attachment.Content, contentType);
            }
            message.Body = builder.ToMessageBody();

            using (var client = new SmtpClient())
            {
                client.ServerCertificateValidationCallback = ServerCertificateValidationCallback;
                // SecureSocketOptions.Auto lets MailKit choose the security mode: SSL on connect
                // for port 465, otherwise STARTTLS when the server offers it.
                client.Connect(_appSettings.MailServer, _appSettings.MailPort, SecureSocketOptions.Auto);
                client.Send(message);
                // Disconnect(true) sends QUIT before the client is disposed.
                client.Disconnect(true);
            }
        }

        /// <summary>
        /// Defines whether SSL certificate can be validated.
        /// </summary>
        public bool ServerCertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return false;
        }
    }
}
