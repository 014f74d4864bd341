/*
 * Response carrying one desk looked up by its ID.
 */
using ReservationsLib.Models.Domain;

namespace ReservationsLib.Models.Responses
{
    public class GetDeskByIDResponse : AbstractResponse
    {
        public Desk Desk { get; set; }
    }
}
