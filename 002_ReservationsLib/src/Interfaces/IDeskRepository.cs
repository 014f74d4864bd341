/*
 * Contract for reading desks: all of them, one by ID, or those free on a date and day part,
 * optionally within one zone.
 */
using ReservationsLib.Models.Domain;
using System;
using System.Collections.Generic;

namespace ReservationsLib.Interfaces
{
    public interface IDeskRepository
    {
        List<Desk> GetFreeDesksByDate(DateTime date, string dayPart, string Zone = null);
        List<Desk> GetAllDesks();
        Desk GetDeskByID(int ID);
    }
}
