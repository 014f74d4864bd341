/*
 * Reads desks and their zones from MySQL and works out which desks are free for a date and day
 * part. It does this by subtracting the desk IDs found in the reservations table from the desk
 * list. Each method opens its own connection from the configured connection string, closes it in a
 * finally block, and logs then rethrows any failure. The reservations table's deskID column is
 * compared with the desks table's ID column, not with desks.deskID, so a Desk's ID is the key
 * reservations point to while DeskID is carried along with it. MysqlReservationRepository builds
 * one of these and calls it for free-desk lookups and desk details.
 */
using MySqlConnector;
using Newtonsoft.Json;
using ReservationsLib.Interfaces;
using ReservationsLib.Models.Domain;
using ReservationsLib.Models.Settings;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ReservationsLib.Repositories
{
    public class MysqlDeskRepository : IDeskRepository
    {
        /// <summary>
        /// Only the connection string is read from these settings; no connection is kept open
        /// between calls.
        /// </summary>
        private AppSettings _appSettings;
        private static readonly ILogger _logger = Log.ForContext<MysqlDeskRepository>();

        public MysqlDeskRepository(AppSettings appSettings)
        {
            _appSettings = appSettings;
        }
        /// <summary>
        /// Returns every desk whose ID has no reservation row for the date and day part, in the
        /// named zone or in all zones when Zone is null. Example for FULLDAY: MORNING rows hold IDs
        /// 3 and 5 and AFTERNOON rows hold 5 and 7, so IDs 3, 5 and 7 are left out and a desk with
        /// ID 4 is returned. A null dayPart makes ToUpper throw, and that exception is logged and
        /// rethrown like any other.
        /// </summary>
        public List<Desk> GetFreeDesksByDate(DateTime date, string dayPart, string Zone = null)
        {
            _logger.Information("Getting free desks on " + date.ToString() + ", daypart: " + dayPart);
            try
            {
                var freeDesks = new List<Desk>();
                using (var connection = new MySqlConnection(_appSettings.ConnectionString))
                {
                    try
                    {
                        _logger.Debug("About to open connection");
                        connection.Open();
                        _logger.Debug("Connection opened");

                        var reservedDesks = new List<int>();

                        // A full day needs a desk free in both halves, so a desk booked in either
                        // half counts as reserved.
                        if (dayPart.ToUpper() == "FULLDAY")
                        {
                            var morningReservedDesks = new List<int>();
                            using (var sqlCommand = new MySqlCommand("SELECT deskID FROM reservations WHERE date = @DATE AND dayPart = 'MORNING';", connection))
                            {
                                sqlCommand.Parameters.AddWithValue("@DATE", date);
                                _logger.Debug("Getting reserved desks...");
                                using (MySqlDataReader reader = sqlCommand.ExecuteReader())
                                {
                                    while (reader.Read())
                                    {
                                        morningReservedDesks.Add(reader.GetInt32("deskID"));
                                    }
                                }
                                _logger.Debug("Reserved desks loaded");
                            }

                            var afternoonReservedDesks = new List<int>();
                            using (var sqlCommand = new MySqlCommand("SELECT deskID FROM reservations WHERE date = @DATE AND dayPart = 'AFTERNOON';", connection))
                            {
                                sqlCommand.Parameters.AddWithValue("@DATE", date);
                                _logger.Debug("Getting reserved desks...");
                                using (MySqlDataReader reader = sqlCommand.ExecuteReader())
                                {
                                    while (reader.Read())
                                    {
                                        afternoonReservedDesks.Add(reader.GetInt32("deskID"));
                                    }
                                }
                                _logger.Debug("Reserved desks loaded");
                            }

                            // Union drops duplicates, so a desk booked in both halves is listed
                            // once; the list only feeds the Contains check below.
                            reservedDesks = morningReservedDesks.Union(afternoonReservedDesks).ToList();
                        }
                        else
                        {
                            // Only date and day part are filtered, so any user's booking makes the
                            // desk reserved. Unlike the FULLDAY check above, which upper-cases
                            // dayPart, this query sends the dayPart string unchanged.
                            using (var sqlCommand = new MySqlCommand("SELECT deskID from reservations WHERE date = @DATE AND dayPart = @DAYPART;", connection))
                            {
                                sqlCommand.Parameters.AddWithValue("@DATE", date);
                                sqlCommand.Parameters.AddWithValue("@DAYPART", dayPart);
                                _logger.Debug("Getting reserved desks...");
                                using (MySqlDataReader reader = sqlCommand.ExecuteReader())
                                {
                                    while (reader.Read())
                                    {
                                        reservedDesks.Add(reader.GetInt32("deskID"));
                                    }
                                }
                                _logger.Debug("Reserved desks loaded");
                            }
                        }

                        _logger.Debug("Getting free desks...");
                        // The zone-filtered text is set first and is replaced when Zone is null.
                        // With a zone, rows come ordered by desks.zone then desks.deskID, so the
                        // first free desk in the result has the lowest deskID in that zone.
                        // MakeReservation takes that desk as freeDesks[0].
                        using (var sqlCommand = new MySqlCommand("SELECT * FROM desks INNER JOIN zones ON desks.zone = zones.idzones WHERE zones.name= @ZONE ORDER BY desks.zone, desks.deskID;", connection))
                        {
                            if (Zone == null)
                            {
                                sqlCommand.CommandText = "SELECT * FROM desks INNER JOIN zones ON desks.zone = zones.idzones ORDER BY zones.name, desks.deskID;";
                            }
                            // The parameter is added in both cases; the unfiltered text has no
                            // @ZONE placeholder, so the value goes unused there.
                            sqlCommand.Parameters.AddWithValue("@ZONE", Zone);
                            using (MySqlDataReader reader = sqlCommand.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    var id = reader.GetInt32("ID");
                                    // Filtering happens in memory: a desk is dropped when any
                                    // reservation row for the slot points at its ID.
                                    if (!reservedDesks.Contains(id))
                                    {
                                        var desk = new Desk();

                                        desk.ID = id;
                                        desk.DeskID = reader.GetInt32("deskID");
                                        // Zone holds the desks.zone value that joins to
                                        // zones.idzones. ZoneName holds zones.name, the value the
                                        // Zone argument is compared with in the query above and in
                                        // MakeReservation.
                                        desk.Zone = reader.GetString("zone");
                                        desk.ZoneName = reader.GetString("name");

                                        freeDesks.Add(desk);
                                    }
                                }
                            }
                            _logger.Debug("Free desks loaded");
                        }
                    }
                    finally
                    {
                        // Close runs even when a query throws; the using block then disposes the
                        // connection as well.
                        connection.Close();
                    }
                }
                return freeDesks;
            }
            catch (Exception ex)
            {
                // Every failure, including a failed Open, is logged here and rethrown, so callers
                // never receive a partial or empty list on error.
                _logger.Error(ex, "Unable to get free desks due to: " + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Returns every desk joined with its zone, with no ORDER BY, so the order is whatever the
        /// database returns. The list is named freeDesks but is not filtered by reservations.
        /// MysqlReservationRepository uses it to look up desk details by ID.
        /// </summary>
        public List<Desk> GetAllDesks()
        {
            _logger.Information("Getting all desks.");
            try
            {
                var freeDesks = new List<Desk>();
                using (var connection = new MySqlConnection(_appSettings.ConnectionString))
                {
                    try
                    {
                        _logger.Debug("About to open connection");
                        connection.Open();
                        _logger.Debug("Connection opened");
                        using (var sqlCommand = new MySqlCommand("SELECT * from desks INNER JOIN zones ON desks.zone = zones.idzones;", connection))
                        {
                            using (MySqlDataReader reader = sqlCommand.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    var desk = new Desk();

                                    desk.ID = reader.GetInt32("ID");
                                    desk.DeskID = reader.GetInt32("deskID");
                                    desk.Zone = reader.GetString("zone");
                                    desk.ZoneName = reader.GetString("name");

                                    freeDesks.Add(desk);
                                }
                            }
                            // Returning from inside the using blocks still runs the finally, so
                            // the connection is closed before the list reaches the caller.
                            return freeDesks;
                        }
                    }
                    finally
                    {
                        connection.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Unable to get free desks due to: " + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Looks up one desk by its unique ID, the value stored in reservations.deskID. Only the
        /// first returned row is read.
        /// </summary>
        public Desk GetDeskByID(int ID)
        {
            _logger.Information("Getting all desks.");
            try
            {
                using (var connection = new MySqlConnection(_appSettings.ConnectionString))
                {
                    try
                    {
                        _logger.Debug("About to open connection");
                        connection.Open();
                        _logger.Debug("Connection opened");

                        using (var sqlCommand = new MySqlCommand("SELECT * FROM desks INNER JOIN zones ON desks.zone = zones.idzones WHERE desks.ID = @ID;", connection))
                        {
                            sqlCommand.Parameters.AddWithValue("@ID", ID);
                            using (MySqlDataReader reader = sqlCommand.ExecuteReader())
                            {
                                if (reader.Read())
                                {
                                    return new Desk()
                                    {
                                        ID = reader.GetInt32("ID"),
                                        DeskID = reader.GetInt32("deskID"),
                                        Zone = reader.GetString("zone"),
                                        ZoneName = reader.GetString("name")
                                    };
                                }
                            }
                            // Reached only when the query returns no row. The outer catch logs
                            // this exception and rethrows it, so an unknown ID ends in an
                            // exception rather than null.
                            throw new Exception("Could not load desk");
                        }
                    }
                    finally
                    {
                        connection.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Unable to get desk due to: " + ex.Message);
                throw ex;
            }
        }
    }
}
