/*
 * Merges a user's reservations that share a date and zone into one entry with a FULLDAY day part,
 * changing and returning the same list that was passed in.
 */
using ReservationsLib.Models.Domain;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ReservationsLib.Utils
{
    public class ConvertFulldayReservationsUtils
    {
        public static List<Reservation> ConvertReservations(List<Reservation> reservations)
        {
            var reservationsToRemove = new List<Reservation>();

            foreach (var reservation in reservations)
            {
                if (!reservationsToRemove.Contains(reservation))
                {
                    foreach (var res in reservations)
                    {
                        if (reservation.ReservationDate == res.ReservationDate && reservation.EmployeeId == res.EmployeeId && reservation.Zone == res.Zone && reservation != res)
                        {
                            // For matching entries with IDs 10 and 11, met in that order, entry 10
                            // gets FULLDAY~10~11 and 11 is removed. Day parts are not compared.
                            // With more than two matches, the last match's ID is written and every
                            // match is removed.
                            reservation.DayPart = $"FULLDAY~{reservation.ReservationID}~{res.ReservationID}";
                            reservationsToRemove.Add(res);
                        }
                    }
                }
            }

            // Removal waits until the loops finish, because changing a list while foreach walks it
            // throws InvalidOperationException.
            foreach (var res in reservationsToRemove)
            {
                reservations.Remove(res);
            }

            return reservations;
        }
    }
}
