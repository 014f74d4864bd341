using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using ReservationsLib.Models.Settings;
using ReservationsLib.Proxies;

namespace BribeLix.Tests
{
    /// <summary>
    /// The API stand-in on a free loopback port over the test database.
    /// </summary>
    public sealed class ApiServer : IDisposable
    {
        readonly WebApplication app;
        public string Url { get; }

        public ApiServer(int mailPort = 1)
        {
            // The URL asks for port 0, so the real port is known only after Start. That is why Url
            // is read from app.Urls afterwards rather than built from these arguments.
            app = ReservationsAPI.Program.Build(new[]
            {
                "--urls", "http://127.0.0.1:0",
                "--ConnectionString", Database.Settings.ConnectionString,
                "--ApplicationSecret", Database.Settings.ApplicationSecret,
                "--ReviewAccount", "review@example.com",
                "--MailServer", "127.0.0.1",
                "--MailPort", mailPort.ToString(),
                "--MailSender", Database.Settings.MailSender
            });
            app.Start();
            Url = app.Urls.First() + "/";
        }

        /// <summary>
        /// Each call returns a new proxy aimed at this server's Url.
        /// </summary>
        public ReservationsAPIProxy Proxy() => new ReservationsAPIProxy(new AppSettings { ReservationsAPIUrl = Url });

        /// <summary>
        /// An id_token as the sign-in page puts into the login redirect.
        /// </summary>
        public static string IdToken(string email) =>
            new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(claims: new[] { new Claim("email", email) }));

        /// <summary>
        /// Blocks until the host has stopped, so the next test does not start while this server is
        /// still running.
        /// </summary>
        public void Dispose() => app.StopAsync().Wait();
    }
}
