/*
 * Reservations in a date range; the list starts empty, not null, if the payload omits it.
 */
using ReservationsLib.Models.Domain;
using System.Collections.Generic;

namespace ReservationsLib.Models.Responses
{
    public class GetReservationsByDateResponse : AbstractResponse
    {
        public List<Reservation> Reservations { get; set; } = new List<Reservation>();
    }
}
