/*
 * Body that ReservationsAPIProxy.ExportReservations posts: the reservations to export, a start
 * date string and an optional end date string.
 */
using ReservationsLib.Models.Domain;
using System.Collections.Generic;

namespace ReservationsLib.Models.Requests
{
    public class ExportReservationsRequest
    {
        public List<Reservation> Reservations { get; set; }
        public string DateString { get; set; }
        public string EndDateString { get; set; }
    }
}
