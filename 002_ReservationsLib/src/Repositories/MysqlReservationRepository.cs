/*
 * Stores, looks up and deletes desk reservations in MySQL, filling each Reservation's desk number
 * and zone from the desk list of an internal MysqlDeskRepository. Reads load all desks first, then
 * query reservations and match each row's deskID against Desk.ID by linear search. MakeReservation
 * checks the booking window, asks the desk repository for free desks and writes rows through
 * InsertReservationInDatabase, which refuses a second booking by a user for the same date and day
 * part. A full day is stored as a MORNING row and an AFTERNOON row, written in one transaction and
 * deletable together through DeleteReservation's second ID.
 */
using MySqlConnector;
using ReservationsLib.Interfaces;
using ReservationsLib.Models.Domain;
using ReservationsLib.Models.Settings;
using Serilog;
using System;
using System.Collections.Generic;
using System.Transactions;

namespace ReservationsLib.Repositories
{
    public class MysqlReservationRepository : IReservationRepository
    {
        private AppSettings _appSettings;
        private static readonly ILogger _logger = Log.ForContext<MysqlReservationRepository>();
        /// <summary>
        /// Created from the same settings in the constructor. Its methods open their own
        /// connections, so desk lookups never share this repository's connection or transaction.
        /// </summary>
        private MysqlDeskRepository deskRepo;

        public MysqlReservationRepository(AppSettings appSettings)
        {
            _appSettings = appSettings;
            deskRepo = new MysqlDeskRepository(_appSettings);
        }

        /// <summary>
        /// With the default secondReservationID of -1, one row is deleted without a transaction.
        /// With a second ID, both rows are deleted in one transaction, so either both go or, if a
        /// delete throws, neither does. An ID with no row deletes nothing and raises no error,
        /// because the affected-row count is ignored. The two IDs fit the pair that
        /// ConvertReservations packs into a FULLDAY day part.
        /// </summary>
        public void DeleteReservation(int firstReservationID, int secondReservationID = -1)
        {
            _logger.Information($"Deleting reservation {firstReservationID}");
            try
            {
                using (var connection = new MySqlConnection(_appSettings.ConnectionString))
                {
                    _logger.Debug("About to open connection");
                    connection.Open();
                    _logger.Debug("Connection opened");
                    try
                    {
                        if (secondReservationID == -1)
                        {
                            DeleteReservationFromDatabase(firstReservationID, connection);
                        }
                        else
                        {
                            using (var transaction = connection.BeginTransaction())
                            {
                                try
                                {
                                    DeleteReservationFromDatabase(firstReservationID, connection, transaction);
                                    DeleteReservationFromDatabase(secondReservationID, connection, transaction);
                                    transaction.Commit();
                                }
                                catch (Exception ex)
                                {
                                    // Rollback undoes the first delete when the second one fails;
                                    // the exception is then rethrown and logged again by the outer
                                    // catch.
                                    transaction.Rollback();
                                    throw ex;
                                }
                            }
                        }
                    }
                    finally
                    {
                        connection.Close();
                        _logger.Debug("Connection closed");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Could not delete the reservation due to: " + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Returns reservations for one exact date or, when endDate is given, for the range from
        /// date to endDate with both bounds included by &gt;= and &lt;=. Rows are ordered by date,
        /// then user email. Each row gets its desk number and zone from the desk list loaded at the
        /// start.
        /// </summary>
        public List<Reservation> GetReservationsByDate(DateTime date, DateTime? endDate = null)
        {
            _logger.Information("Getting reservations on " + date.ToString());
            try
            {
                var reservations = new List<Reservation>();

                using (var connection = new MySqlConnection(_appSettings.ConnectionString))
                {
                    _logger.Debug("About to open connection");
                    connection.Open();
                    _logger.Debug("Connection opened");
                    try
                    {
                        // All desks are loaded once per call, on the desk repository's own
                        // connection, before the reservation query runs. A reservation whose
                        // deskID matches no Desk.ID keeps default deskID, Zone and ZoneName.
                        var allDesks = deskRepo.GetAllDesks();

                        if (endDate.HasValue)
                        {
                            // Because of the INNER JOIN, a reservation whose userID has no users
                            // row is left out of the result.
                            using (var sqlCommand = new MySqlCommand("SELECT * FROM reservations INNER JOIN users ON reservations.userID = users.userID WHERE Date >= @DATE AND Date <= @ENDDATE ORDER BY Date, email;", connection))
                            {
                                sqlCommand.Parameters.AddWithValue("@DATE", date);
                                sqlCommand.Parameters.AddWithValue("@ENDDATE", endDate);
                                _logger.Debug("Getting reservations...");
                                using (MySqlDataReader reader = sqlCommand.ExecuteReader())
                                {
                                    while (reader.Read())
                                    {
                                        var reservation = new Reservation();
                                        reservation.EmployeeId = reader.GetInt32("userID");
                                        reservation.ReservationDate = reader.GetDateTime("date");
                                        reservation.ReservationID = reader.GetInt32("reservationID");
                                        // reservations.deskID holds the desk's unique ID, so it
                                        // goes into UniqueDeskID; the desk's own DeskID is copied
                                        // from the matching Desk below.
                                        reservation.UniqueDeskID = reader.GetInt32("deskID");

                                        foreach (var desk in allDesks)
                                        {
                                            if (desk.ID == reservation.UniqueDeskID)
                                            {
                                                reservation.deskID = desk.DeskID;
                                                reservation.Zone = desk.Zone;
                                                reservation.ZoneName = desk.ZoneName;
                                                break;
                                            }
                                        }

                                        reservation.DayPart = reader.GetString("dayPart");

                                        reservations.Add(reservation);
                                    }
                                }
                                _logger.Debug("Reservations loaded");
                            }
                        }
                        else
                        {
                            // Same mapping as the range branch, but with an exact match on the
                            // date.
                            using (var sqlCommand = new MySqlCommand("SELECT * FROM reservations INNER JOIN users ON reservations.userID = users.userID WHERE Date = @DATE ORDER BY Date, email;", connection))
                            {
                                sqlCommand.Parameters.AddWithValue("@DATE", date);
                                _logger.Debug("Getting reservations...");
                                using (MySqlDataReader reader = sqlCommand.ExecuteReader())
                                {
                                    while (reader.Read())
                                    {
                                        var reservation = new Reservation();
                                        reservation.EmployeeId = reader.GetInt32("userID");
                                        reservation.ReservationDate = reader.GetDateTime("date");
                                        reservation.ReservationID = reader.GetInt32("reservationID");
                                        reservation.UniqueDeskID = reader.GetInt32("deskID");
                                        reservation.DayPart = reader.GetString("dayPart");

                                        foreach (var desk in allDesks)
                                        {
                                            if (desk.ID == reservation.UniqueDeskID)
                                            {
                                                reservation.deskID = desk.DeskID;
                                                reservation.Zone = desk.Zone;
                                                reservation.ZoneName = desk.ZoneName;
                                                break;
                                            }
                                        }
                                        reservations.Add(reservation);
                                    }
                                }
                                _logger.Debug("Reservations loaded");
                            }
                        }
                    }
                    finally
                    {
                        connection.Close();
                        _logger.Information("Connection closed");
                    }
                }
                return reservations;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Unable to get reservations due to: " + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Reads one reservation by ID without joining users, then fills in desk details from the
        /// desk list. A missing ID falls through to the exception below, which the outer catch logs
        /// and rethrows.
        /// </summary>
        public Reservation GetReservationByID(int reservationID)
        {
            _logger.Information($"Getting reservation info from reservation with ID: {reservationID}");
            try
            {
                using (var connection = new MySqlConnection(_appSettings.ConnectionString))
                {
                    _logger.Debug("About to open connection");
                    connection.Open();
                    _logger.Debug("Connection opened");
                    try
                    {
                        var allDesks = deskRepo.GetAllDesks();

                        using (var sqlCommand = new MySqlCommand("SELECT * FROM reservations WHERE reservationID = @RESERVATIONID;", connection))
                        {
                            sqlCommand.Parameters.AddWithValue("@RESERVATIONID", reservationID);
                            _logger.Debug("Getting reservation information...");
                            using (MySqlDataReader reader = sqlCommand.ExecuteReader())
                            {
                                if (reader.Read())
                                {
                                    var reservation = new Reservation();
                                    reservation.ReservationID = reader.GetInt32("reservationID");
                                    reservation.DayPart = reader.GetString("dayPart");
                                    reservation.UniqueDeskID = reader.GetInt32("deskID");
                                    reservation.ReservationDate = reader.GetDateTime("date");
                                    reservation.EmployeeId = reader.GetInt32("userID");

                                    foreach (var desk in allDesks)
                                    {
                                        if (desk.ID == reservation.UniqueDeskID)
                                        {
                                            reservation.deskID = desk.DeskID;
                                            reservation.Zone = desk.Zone;
                                            reservation.ZoneName = desk.ZoneName;
                                            break;
                                        }
                                    }

                                    return reservation;
                                }
                            }
                            _logger.Debug("Reservation information loaded");
                            throw new Exception("Reservation does not exist.");
                        }
                    }
                    finally
                    {
                        connection.Close();
                        _logger.Debug("Connection closed");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Could not get reservation due to: " + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Returns a user's reservations, found by joining users on email. With no date, every
        /// reservation is returned ordered by date and then daypart descending. With a date, only
        /// that day's rows come back, in no set order. Descending order puts MORNING before
        /// AFTERNOON within a day, because 'M' sorts after 'A'.
        /// </summary>
        public List<Reservation> GetReservationsByUser(string email, DateTime? date = null)
        {
            _logger.Information("Getting reservations from " + email);
            try
            {
                var reservations = new List<Reservation>();

                using (var connection = new MySqlConnection(_appSettings.ConnectionString))
                {
                    _logger.Debug("About to open connection");
                    connection.Open();
                    _logger.Debug("Connection opened");
                    try
                    {
                        var allDesks = deskRepo.GetAllDesks();

                        // The command starts with empty text and gets its text below, so both
                        // variants share the parameter and reading code.
                        using (var sqlCommand = new MySqlCommand("", connection))
                        {
                            if (date == null)
                            {
                                sqlCommand.CommandText = "SELECT * FROM reservations INNER JOIN users ON users.userID = reservations.userID WHERE users.email = @MAIL ORDER BY date, daypart DESC;";
                            }
                            else
                            {
                                sqlCommand.CommandText = "SELECT * FROM reservations INNER JOIN users ON users.userID = reservations.userID WHERE users.email = @MAIL AND date = @DATE;";
                            }

                            sqlCommand.Parameters.AddWithValue("@MAIL", email);
                            // @DATE is added even when date is null; the no-date text has no @DATE
                            // placeholder, so the value goes unused there.
                            sqlCommand.Parameters.AddWithValue("@DATE", date);
                            _logger.Debug("Getting reservations...");
                            using (MySqlDataReader reader = sqlCommand.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    var reservation = new Reservation();

                                    reservation.EmployeeId = reader.GetInt32("userID");
                                    reservation.ReservationDate = reader.GetDateTime("date");
                                    reservation.DayPart = reader.GetString("daypart");
                                    reservation.ReservationID = reader.GetInt32("ReservationID");
                                    reservation.UniqueDeskID = reader.GetInt32("deskID");

                                    foreach (var desk in allDesks)
                                    {
                                        if (desk.ID == reservation.UniqueDeskID)
                                        {
                                            reservation.deskID = desk.DeskID;
                                            reservation.Zone = desk.Zone;
                                            reservation.ZoneName = desk.ZoneName;
                                            break;
                                        }
                                    }


                                    reservations.Add(reservation);
                                }
                            }
                            _logger.Debug("Reservations loaded");
                        }
                    }
                    finally
                    {
                        connection.Close();
                        _logger.Debug("Connection closed");
                    }
                }
                return reservations;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Unable to get reservations due to: " + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Books a desk for a user. It checks the date window, picks a free desk in the zone
        /// through the desk repository, and inserts one row, or for FULLDAY a MORNING and an
        /// AFTERNOON row in one transaction. A date too far ahead, no free desk or a duplicate
        /// booking each end in an exception that is logged and rethrown.
        /// </summary>
        public void MakeReservation(string Zone, User user, DateTime date, string dayPart)
        {
            _logger.Information("Making a reservation for " + user.Email + " at " + date.ToString() + " for the " + dayPart + " in zone " + Zone);
            try
            {
                // The window allows dates up to fifteen days after today in W. Europe time. With
                // today T, a date of T+15 gives dayBeforeDate T+14, which is not greater than T+14
                // and passes; T+16 gives T+15 and is refused. Only the date part counts, and this
                // check does not refuse past dates.
                var dayBeforeDate = date.Date.AddDays(-1);
                var fortnightFromNow = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.Now, "W. Europe Standard Time").Date.AddDays(14);

                if (dayBeforeDate > fortnightFromNow)
                {
                    throw new Exception("You cannot make a reservation at that date.");
                }

                using (var connection = new MySqlConnection(_appSettings.ConnectionString))
                {
                    _logger.Debug("About to open connection");
                    connection.Open();
                    _logger.Debug("Connection opened");
                    try
                    {
                        if (dayPart.ToUpper() == "FULLDAY")
                        {
                            // Free desks are looked up separately for each half, on the desk
                            // repository's own connections and outside the transaction opened
                            // below.
                            var morningDesks = deskRepo.GetFreeDesksByDate(date, "MORNING", Zone);
                            var afternoonDesks = deskRepo.GetFreeDesksByDate(date, "AFTERNOON", Zone);

                            if (afternoonDesks.Count == 0 || morningDesks.Count == 0)
                            {
                                throw new Exception("There are no free desks in that zone.");
                            }

                            // Each half takes the first desk whose zone name equals Zone, and the
                            // two choices are made independently, so morning and afternoon can
                            // land on different desks. The -1 start value remains only when no
                            // desk in a list has that zone name.
                            int morningDesk = -1;
                            foreach (var desk in morningDesks)
                            {
                                if (desk.ZoneName == Zone)
                                {
                                    morningDesk = desk.ID;
                                    break;
                                }
                            }
                            int afternoonDesk = -1;
                            foreach (var desk in afternoonDesks)
                            {
                                if (desk.ZoneName == Zone)
                                {
                                    afternoonDesk = desk.ID;
                                    break;
                                }
                            }

                            // Both inserts commit together; if the afternoon insert fails, the
                            // uncommitted morning row is rolled back when the transaction is disposed.
                            using (var transaction = connection.BeginTransaction())
                            {
                                InsertReservationInDatabase(morningDesk, user, date, "MORNING", connection, transaction);
                                InsertReservationInDatabase(afternoonDesk, user, date, "AFTERNOON", connection, transaction);
                                transaction.Commit();
                            }
                        }
                        else
                        {
                            // Any day part other than FULLDAY takes the first free desk; with a
                            // zone, the desk query's ORDER BY makes that the lowest deskID there.
                            // If no desk is free, indexing the empty list throws
                            // ArgumentOutOfRangeException, which the outer catch logs and
                            // rethrows.
                            var freeDesks = deskRepo.GetFreeDesksByDate(date, dayPart, Zone);
                            InsertReservationInDatabase(freeDesks[0].ID, user, date, dayPart, connection);
                        }
                    }
                    finally
                    {
                        connection.Close();
                        _logger.Debug("Connection closed");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Unable to make reservation due to: " + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Inserts one reservation row after checking that the user has no row for the same date
        /// and day part; a count other than zero throws before any insert. Both commands join the
        /// given transaction, or none when transaction is null. For FULLDAY this runs once per
        /// half, so an existing MORNING booking stops the morning insert and the transaction is
        /// never committed.
        /// </summary>
        private void InsertReservationInDatabase(int UniqueDeskID, User user, DateTime date, string dayPart, MySqlConnection connection, MySqlTransaction transaction = null)
        {
            try
            {
                using (var sqlCommand = new MySqlCommand("SELECT COUNT(*) FROM reservations WHERE userID = @USERID AND date = @DATE AND dayPart = @DAYPART;", connection, transaction))
                {
                    sqlCommand.Parameters.AddWithValue("@USERID", user.ID);
                    sqlCommand.Parameters.AddWithValue("@DATE", date);
                    sqlCommand.Parameters.AddWithValue("@DAYPART", dayPart);
                    var count = Convert.ToInt32(sqlCommand.ExecuteScalar());

                    if (count != 0)
                    {
                        throw new Exception("You already have a reservation at that time.");
                    }
                }

                // UniqueDeskID is stored in reservations.deskID, the column the desk repository
                // compares with Desk.ID when it works out free desks.
                using (var sqlCommand = new MySqlCommand("INSERT INTO reservations(userID, date, deskID, dayPart) VALUES(@USERID, @DATE, @DESKID, @DAYPART);", connection, transaction))
                {
                    sqlCommand.Parameters.AddWithValue("@USERID", user.ID);
                    sqlCommand.Parameters.AddWithValue("@DATE", date);
                    sqlCommand.Parameters.AddWithValue("@DESKID", UniqueDeskID);
                    sqlCommand.Parameters.AddWithValue("@DAYPART", dayPart);
                    _logger.Debug("Adding reservation to database...");
                    sqlCommand.ExecuteNonQuery();
                    _logger.Debug("Reservation added to database");
                }
            }
            catch (Exception ex)
            {
                // Logged here without the exception object, then rethrown to the caller, whose own
                // catch logs it again with the exception attached.
                _logger.Error("Unable to make reservation due to: " + ex.Message);
                throw ex;
            }
        }
        /// <summary>
        /// Deletes a single row by reservation ID and is used for both the first and the second ID.
        /// An ID with no row deletes nothing and does not throw.
        /// </summary>
        private void DeleteReservationFromDatabase(int firstReservationID, MySqlConnection connection, MySqlTransaction transaction = null)
        {
            try
            {
                using (var sqlCommand = new MySqlCommand("DELETE FROM reservations WHERE reservationID = @RESERVATIONID;", connection, transaction))
                {
                    sqlCommand.Parameters.AddWithValue("@RESERVATIONID", firstReservationID);
                    _logger.Debug("Deleting reservation from database...");
                    sqlCommand.ExecuteNonQuery();
                    _logger.Debug("Reservation deleted");
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Unable to delete reservation due to: " + ex.Message);
                throw ex;
            }
        }
    }
}
