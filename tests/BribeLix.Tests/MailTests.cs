/*
 * Tests mail delivery against a netDumbster SMTP server on a random loopback port, created for
 * each test and disposed after it. One test calls MailService directly and checks the recipient,
 * subject, attachment name and CSV text. The other goes through the live API as a signed-in admin,
 * exports one booking, then stops the server and expects a ReservationsAPIException. Received and
 * Csv parse the single received message with MimeKit.
 */
using MimeKit;
using netDumbster.smtp;
using ReservationsLib.Exceptions;
using ReservationsLib.Models.Domain;
using ReservationsLib.Models.Settings;
using ReservationsLib.Services;
using ReservationsLib.Utils;
using Xunit;

namespace BribeLix.Tests
{
    public class MailTests : IDisposable
    {
        readonly SimpleSmtpServer sink = Configuration.Configure().WithAddress(System.Net.IPAddress.Loopback).WithRandomPort().Build();

        public void Dispose() => sink.Dispose();

        /// <summary>
        /// Decodes the single attachment's transfer encoding and reads the bytes as UTF-8.
        /// </summary>
        static string Csv(MimeMessage message)
        {
            using var content = new MemoryStream();
            ((MimePart)message.Attachments.Single()).Content.DecodeTo(content);
            return System.Text.Encoding.UTF8.GetString(content.ToArray());
        }

        /// <summary>
        /// Single throws unless exactly one mail arrived, so every test that calls this also fails
        /// on extra mail.
        /// </summary>
        static MimeMessage Received(SimpleSmtpServer sink) =>
            MimeMessage.Load(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(sink.ReceivedEmail.Single().Data)));

        [Fact]
        public void MailToDeliversTheCsvOfTheRowsAsAttachment()
        {
            var rows = new List<MailCSVReservationItem>
            {
                new MailCSVReservationItem { Email = "ann@example.com", Time = "8:00-12:00", Date = "14-12-2026", Desk = "3", ZoneID = "2A", ZoneName = "2A Long Wing" }
            };
            var settings = new AppSettings { MailServer = "127.0.0.1", MailPort = sink.Configuration.Port, MailSender = "reservations@example.com" };

            new MailService(settings).MailTo("bob@example.com", "Reservations", "<p>Hello</p>", CreateCSVFileUtils.CreateReservationsCSV(rows, "reservations.csv"));

            var message = Received(sink);
            Assert.Equal(("bob@example.com", "Reservations"), (message.To.Mailboxes.Single().Address, message.Subject));
            Assert.Equal("reservations.csv", message.Attachments.Single().ContentDisposition.FileName);
            // A header line comes first, then one line per item, and each line ends with CRLF.
            Assert.Equal("Email,Time,Date,Desk,ZoneID,ZoneName\r\nann@example.com,8:00-12:00,14-12-2026,3,2A,2A Long Wing\r\n", Csv(message));
        }

        [Fact]
        public void ExportMailsTheListedReservationsOrAnswersTheMailError()
        {
            Database.Reset();
            Database.Execute("INSERT INTO users(email, isAdmin) VALUES ('admin@example.com', TRUE)");
            using var server = new ApiServer(sink.Configuration.Port);
            var proxy = server.Proxy();
            // Signing in and exchanging the returned key for a token come before the reservation
            // calls.
            var signIn = proxy.SignIn(ApiServer.IdToken("admin@example.com"));
            proxy.GetTokenFromVerificationCode(signIn.SecretKey, signIn.Email);
            var day = Database.Today.AddDays(1);
            proxy.MakeReservation("Unassigned desks", day, "FULLDAY");
            var listed = ConvertFulldayReservationsUtils.ConvertReservations(proxy.GetReservationsByDate(day));

            // The subject joins both range labels with a spaced dash.
            proxy.ExportReservations("14 December 2026", listed, "15 December 2026");

            var message = Received(sink);
            Assert.Equal(("admin@example.com", "Reservations 14 December 2026 - 15 December 2026"), (message.To.Mailboxes.Single().Address, message.Subject));
            // FULLDAY is written as 8:00-18:00, on desk 1 of the Unassigned desks zone.
            Assert.EndsWith($"admin@example.com,8:00-18:00,{day:dd-MM-yyyy},1,Unassigned desks,Unassigned desks\r\n", Csv(message));

            sink.Stop();
            // Once the sink has stopped, sending fails, and the proxy raises the error with a
            // nonzero code and the refused-connection text.
            var error = Assert.Throws<ReservationsAPIException>(() => proxy.ExportReservations("14 December 2026", listed));
            Assert.NotEqual(0, error.ErrorCode);
            Assert.Contains("refused", error.ErrorMessage);
        }
    }
}
