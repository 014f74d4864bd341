/*
 * Reservation reduced to text fields: email, time, date, desk, and zone ID and name.
 */
namespace ReservationsLib.Models.Domain
{
    public class MailCSVReservationItem
    {
        public string Email { get; set; }
        public string Time { get; set; }
        public string Date { get; set; }
        public string Desk { get; set; }
        public string ZoneID { get; set; }
        public string ZoneName { get; set; }

    }
}
