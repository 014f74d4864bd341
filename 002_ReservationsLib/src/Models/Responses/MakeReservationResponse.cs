/*
 * Booking response; the proxy throws unless IsSuccess is true, whatever ErrorCode says.
 */
namespace ReservationsLib.Models.Responses
{
    public class MakeReservationResponse : AbstractResponse
    {
        public bool IsSuccess { get; set; }
    }
}
