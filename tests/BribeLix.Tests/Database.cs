/*
 * Gives shared access to the MySQL test database: the settings the API and tests both use, today's
 * date in Amsterdam, a reset to known zones and desks, and a helper that runs SQL. The assembly
 * attribute turns off parallel test runs, since all tests share one database and one process-wide
 * preferences variable.
 */
using MySqlConnector;
using ReservationsLib.Models.Settings;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BribeLix.Tests
{
    /// <summary>
    /// The test database that scripts/setup-db.sh made (DB_NAME=reservations_test), emptied and
    /// filled with two zones and their desks before each test class.
    /// </summary>
    public static class Database
    {
        /// <summary>
        /// The connection string can be overridden through RESERVATIONS_TEST_DB; ApiServer passes
        /// these same values to the API.
        /// </summary>
        public static readonly AppSettings Settings = new AppSettings
        {
            ConnectionString = Environment.GetEnvironmentVariable("RESERVATIONS_TEST_DB")
                ?? "Server=127.0.0.1;Database=reservations_test;User ID=reservations;Password=reservations",
            ApplicationSecret = "test-signing-secret-of-the-api-stand-in-0123456789",
            MailServer = "127.0.0.1",
            MailSender = "reservations@bribelix.example"
        };

        /// <summary>
        /// Converts the local clock to Amsterdam time before taking the date, so near midnight it
        /// can differ from DateTime.Today.
        /// </summary>
        public static DateTime Today => TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.Now, "Europe/Amsterdam").Date;

        public static void Reset()
        {
            // Reservations are deleted before desks and desks before zones, and devices before
            // users. The reset leaves two desks in 2A and one in Unassigned desks.
            Execute("DELETE FROM reservations; DELETE FROM desks; DELETE FROM zones; DELETE FROM devices; DELETE FROM users; DELETE FROM reviewmode;" +
                "INSERT INTO zones VALUES ('2A', '2A Long Wing'), ('Unassigned desks', 'Unassigned desks');" +
                "INSERT INTO desks(deskID, zone) VALUES (1, '2A'), (2, '2A'), (1, 'Unassigned desks');");
        }

        public static long Execute(string sql, params (string, object)[] parameters)
        {
            using var connection = new MySqlConnection(Settings.ConnectionString);
            connection.Open();
            using var command = new MySqlCommand(sql, connection);
            foreach (var (name, value) in parameters)
                command.Parameters.AddWithValue(name, value);
            // ExecuteScalar gives null for a statement without a result set, such as DELETE, which
            // turns into 0. A COUNT(*) gives its count, and a TRUE column gives 1.
            return Convert.ToInt64(command.ExecuteScalar() ?? 0L);
        }
    }
}
