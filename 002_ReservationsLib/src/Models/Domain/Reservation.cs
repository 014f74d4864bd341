/*
 * Reservation by an employee for a date and day part, holding two desk identifiers, deskID and
 * UniqueDeskID, plus the zone and zone name.
 */
using System;

namespace ReservationsLib.Models.Domain
{
    public class Reservation
    {
        public DateTime ReservationDate { get; set; }
        public string DayPart { get; set; }
        public int EmployeeId { get; set; }
        public int ReservationID { get; set; }
        public int deskID { get; set; }
        public string Zone { get; set; }
        public string ZoneName { get; set; }
        public int UniqueDeskID { get; set; }
        
    }
}
