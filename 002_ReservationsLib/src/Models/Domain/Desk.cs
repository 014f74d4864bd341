/*
 * Desk record with two integer identifiers, ID and DeskID, plus its zone and zone name.
 */
using System;

namespace ReservationsLib.Models.Domain
{
    public class Desk
    {
        public int ID { get; set; }
        public int DeskID { get; set; }
        public String Zone { get; set; }
        public string ZoneName { get; set; }
    }
}
