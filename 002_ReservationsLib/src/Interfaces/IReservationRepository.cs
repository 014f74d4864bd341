/*
 * Contract for reservation storage: querying by date range or by user, fetching one by ID,
 * creating one for a user, zone, date and day part, and deleting one or two at once, with the
 * second ID defaulting to -1.
 */
using ReservationsLib.Models.Domain;
using System;
using System.Collections.Generic;

namespace ReservationsLib.Interfaces
{
    public interface IReservationRepository
    {
        List<Reservation> GetReservationsByDate(DateTime date, DateTime? endDate = null);
        List<Reservation> GetReservationsByUser(string email, DateTime? date = null);
        Reservation GetReservationByID(int reservationID);
        void MakeReservation(string Zone, User user, DateTime date, string dayPart);
        void DeleteReservation(int firstReservationID, int secondReservationID = -1);
    }
}
