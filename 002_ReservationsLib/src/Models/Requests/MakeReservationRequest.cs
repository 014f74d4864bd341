/*
 * Booking body; ReservationsAPIProxy fills Date as yyyy-MM-dd text.
 */
namespace ReservationsLib.Models.Requests
{
    public class MakeReservationRequest
    {
        public string Zone { get; set; }
        public string Date { get; set; }
        public string DayPart { get; set; }
    }
}
