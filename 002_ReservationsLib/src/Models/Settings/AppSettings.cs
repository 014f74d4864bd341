namespace ReservationsLib.Models.Settings
{
    /// <summary>
    /// Settings for the library; ReservationsAPIUrl is the proxy's base address.
    /// </summary>
    public class AppSettings
    {
        public string ConnectionString { get; set; }
        public string ReservationsAPIUrl { get; set; }
        public string ApplicationSecret { get; set; }
        /// <summary>
        /// The SMTP server that MailService sends through, and the sender's address.
        /// </summary>
        public string MailServer { get; set; }
        public int MailPort { get; set; }
        public string MailSender { get; set; }
    }
}
