/*
 * Client-facing contract for the reservation service, which ReservationsAPIProxy implements. It
 * covers user administration (admin flag, lookup, deletion, logout), reservation queries by date
 * range or by user, booking a zone for a date and day part, and desk lookups. MakeReservation
 * takes no user argument, unlike the repository contract.
 */
using ReservationsLib.Models.Domain;
using System;
using System.Collections.Generic;

namespace ReservationsLib.Interfaces
{
    public interface IReservationsAPI
    {
        void SetAdmin(string email, bool isAdmin);
        List<User> GetAllUsers();
        List<Reservation> GetReservationsByDate(DateTime date, DateTime? endDate = null);
        List<Reservation> GetReservationsByUser(string email, DateTime? date = null);
        void MakeReservation(string Zone, DateTime date, string dayPart);
        bool IsAdmin(string email);
        User GetUserByEmail(string email);
        void DeleteUserByEmail(string email);
        void LogOut(string secretKey, string email);
        List<Desk> GetFreeDesksByDate(DateTime dateTime, string dayPart);
        Desk GetDeskByID(int ID);
    }
}
