/*
 * Response to deleting reservations; the proxy throws unless IsSuccess is true.
 */
namespace ReservationsLib.Models.Responses
{
    public class DeleteReservationResponse : AbstractResponse
    {
        public bool IsSuccess { get; set; }
    }
}
