/*
 * Tests the MySQL repositories directly, without the server, against a database reset before each
 * test and seeded with one non-admin and one admin user. The user, desk and reservation
 * repositories share one settings object, so a booking made through one is seen by the free-desk
 * queries of another. The assertions pin down the booking rules: a full day is stored as two
 * half-day rows, each person gets one booking per time slot, dates must fall inside a window, and
 * desks are allocated within a zone.
 */
using ReservationsLib.Repositories;
using ReservationsLib.Utils;
using Xunit;

namespace BribeLix.Tests
{
    public class RepositoryTests
    {
        readonly MysqlUserRepository users = new MysqlUserRepository(Database.Settings);
        readonly MysqlDeskRepository desks = new MysqlDeskRepository(Database.Settings);
        readonly MysqlReservationRepository reservations = new MysqlReservationRepository(Database.Settings);

        public RepositoryTests()
        {
            // The reset runs before the inserts, so every test starts from exactly the two seeded
            // accounts and no bookings.
            Database.Reset();
            users.CreateUser("ann@example.com", false);
            users.CreateUser("bob@example.com", true);
        }

        [Fact]
        public void FulldayBookingWritesMorningAndAfternoonRowsThatMergeBack()
        {
            var ann = users.GetUserByEmail("ann@example.com");
            reservations.MakeReservation("2A Long Wing", ann, Database.Today.AddDays(1), "FULLDAY");

            var rows = reservations.GetReservationsByUser("ann@example.com");
            // A full-day booking is stored as a morning row followed by an afternoon row, both in
            // the requested zone.
            Assert.Equal(new[] { "MORNING", "AFTERNOON" }, rows.Select(r => r.DayPart));
            Assert.All(rows, r => Assert.Equal("2A Long Wing", r.ZoneName));
            Assert.Equal(rows[0].ReservationID, reservations.GetReservationByID(rows[0].ReservationID).ReservationID);

            // ConvertReservations folds the pair back into one entry whose DayPart joins FULLDAY
            // and both row IDs with tildes. For example, rows 5 and 6 give FULLDAY~5~6.
            string expected = $"FULLDAY~{rows[0].ReservationID}~{rows[1].ReservationID}";
            Assert.Equal(expected, Assert.Single(ConvertFulldayReservationsUtils.ConvertReservations(rows)).DayPart);
        }

        [Fact]
        public void BookingRulesRefuseASecondBookingAndDatesPastFourteenDays()
        {
            var ann = users.GetUserByEmail("ann@example.com");
            reservations.MakeReservation("2A Long Wing", ann, Database.Today.AddDays(2), "MORNING");
            // A full day that overlaps an existing morning is refused with a plain Exception
            // carrying this message.
            var second = Assert.Throws<Exception>(() => reservations.MakeReservation("2A Long Wing", ann, Database.Today.AddDays(2), "FULLDAY"));
            Assert.Equal("You already have a reservation at that time.", second.Message);

            // A booking fifteen days ahead is accepted while sixteen days ahead is refused, which
            // fixes where the booking window ends.
            reservations.MakeReservation("2A Long Wing", ann, Database.Today.AddDays(15), "AFTERNOON");
            var late = Assert.Throws<Exception>(() => reservations.MakeReservation("2A Long Wing", ann, Database.Today.AddDays(16), "AFTERNOON"));
            Assert.Equal("You cannot make a reservation at that date.", late.Message);
            // A held afternoon blocks a full day as well. The failed attempts add no rows, so the
            // count stays at two.
            var afterAfternoon = Assert.Throws<Exception>(() => reservations.MakeReservation("2A Long Wing", ann, Database.Today.AddDays(15), "FULLDAY"));
            Assert.Equal("You already have a reservation at that time.", afterAfternoon.Message);
            Assert.Equal(2, reservations.GetReservationsByUser("ann@example.com").Count);
        }

        [Fact]
        public void FreeDesksLeaveOutBookedOnesAndFilterByZoneName()
        {
            var day = Database.Today.AddDays(3);
            // With nothing booked the day has three desks, two of them in 2A Long Wing, and the
            // zone filter narrows the list to those two.
            Assert.Equal(3, desks.GetFreeDesksByDate(day, "MORNING").Count);
            Assert.Equal(2, desks.GetFreeDesksByDate(day, "MORNING", "2A Long Wing").Count);

            reservations.MakeReservation("2A Long Wing", users.GetUserByEmail("ann@example.com"), day, "MORNING");
            // After one morning booking only desk 2 stays free that morning. The afternoon still
            // has both desks, and FULLDAY counts only desks that are free in both halves.
            var free = desks.GetFreeDesksByDate(day, "MORNING", "2A Long Wing");
            Assert.Equal(2, Assert.Single(free).DeskID);
            Assert.Equal(2, desks.GetFreeDesksByDate(day, "AFTERNOON", "2A Long Wing").Count);
            Assert.Single(desks.GetFreeDesksByDate(day, "FULLDAY", "2A Long Wing"));
            // Booking the unassigned desk for the afternoon leaves just one desk free for the
            // whole day, in 2A Long Wing.
            reservations.MakeReservation("Unassigned desks", users.GetUserByEmail("bob@example.com"), day, "AFTERNOON");
            Assert.Equal("2A Long Wing", Assert.Single(desks.GetFreeDesksByDate(day, "FULLDAY")).ZoneName);

            // Bob's morning booking takes the last free morning desk in 2A Long Wing, so a full
            // day there for a third user finds no desk.
            reservations.MakeReservation("2A Long Wing", users.GetUserByEmail("bob@example.com"), day, "MORNING");
            users.CreateUser("carl@example.com", false);
            var full = Assert.Throws<Exception>(() => reservations.MakeReservation("2A Long Wing", users.GetUserByEmail("carl@example.com"), day, "FULLDAY"));
            Assert.Equal("There are no free desks in that zone.", full.Message);
        }

        [Fact]
        public void ReservationsByDateReadOneDayOrARangeWithBothEnds()
        {
            var ann = users.GetUserByEmail("ann@example.com");
            reservations.MakeReservation("Unassigned desks", ann, Database.Today.AddDays(1), "MORNING");
            reservations.MakeReservation("Unassigned desks", ann, Database.Today.AddDays(3), "MORNING");

            var one = Assert.Single(reservations.GetReservationsByDate(Database.Today.AddDays(1)));
            Assert.Equal(("Unassigned desks", 1, ann.ID), (one.Zone, one.deskID, one.EmployeeId));
            // Range queries include both end dates, so days one and three are both returned. The
            // per-user query with a date returns only that day's row.
            Assert.Equal(2, reservations.GetReservationsByDate(Database.Today.AddDays(1), Database.Today.AddDays(3)).Count);
            Assert.Single(reservations.GetReservationsByUser("ann@example.com", Database.Today.AddDays(3)));
        }

        [Fact]
        public void DeletingTwoIDsRemovesBothAndOneIDRemovesOne()
        {
            var ann = users.GetUserByEmail("ann@example.com");
            reservations.MakeReservation("2A Long Wing", ann, Database.Today.AddDays(1), "FULLDAY");
            reservations.MakeReservation("2A Long Wing", ann, Database.Today.AddDays(2), "MORNING");
            var rows = reservations.GetReservationsByUser("ann@example.com");

            // rows[0] and rows[1] are the two halves of the full day. Passing both IDs deletes
            // them together and leaves only the morning on day two.
            reservations.DeleteReservation(rows[0].ReservationID, rows[1].ReservationID);
            Assert.Equal(rows[2].ReservationID, Assert.Single(reservations.GetReservationsByUser("ann@example.com")).ReservationID);
            reservations.DeleteReservation(rows[2].ReservationID);
            Assert.Empty(reservations.GetReservationsByUser("ann@example.com"));
            // Looking up a deleted ID throws an exception instead of returning an empty result.
            Assert.Equal("Reservation does not exist.", Assert.Throws<Exception>(() => reservations.GetReservationByID(rows[2].ReservationID)).Message);
        }

        [Fact]
        public void SignInVerificationAndLogOutMatchTheHashedKeyAndEmail()
        {
            // Signing in an unknown email creates it as a non-admin, since IsAdmin throws for
            // missing users. Verification succeeds only for the exact email and key pair.
            users.SignIn("new@example.com", "4711");
            Assert.False(users.IsAdmin("new@example.com"));
            Assert.True(users.CheckDeviceVerification("new@example.com", "4711"));
            Assert.False(users.CheckDeviceVerification("new@example.com", "4712"));
            Assert.False(users.CheckDeviceVerification("ann@example.com", "4711"));

            // LogOut removes the key stored for that email, so the same check now fails.
            users.LogOut("4711", "new@example.com");
            Assert.False(users.CheckDeviceVerification("new@example.com", "4711"));
        }

        [Fact]
        public void DeleteUserByEmailRemovesTheUsersReservationsAndDevices()
        {
            users.SignIn("ann@example.com", "1");
            reservations.MakeReservation("2A Long Wing", users.GetUserByEmail("ann@example.com"), Database.Today.AddDays(1), "FULLDAY");

            users.DeleteUserByEmail("ann@example.com");
            Assert.Equal(new[] { "bob@example.com" }, users.GetAllUsers().Select(u => u.Email));
            // Deleting a user also removes their reservations and device keys, so both rows of the
            // full-day booking are gone.
            Assert.Equal(0, Database.Execute("SELECT COUNT(*) FROM reservations"));
            Assert.False(users.CheckDeviceVerification("ann@example.com", "1"));
        }

        [Fact]
        public void UserLookupsAndAdminChanges()
        {
            var bob = users.GetUserByEmail("bob@example.com");
            Assert.True(bob.IsAdmin);
            Assert.Equal("bob@example.com", users.GetUserByID(bob.ID).Email);
            users.SetAdmin("bob@example.com", false);
            Assert.False(users.IsAdmin("bob@example.com"));

            // Each failure path throws a plain Exception with a fixed message, and IsAdmin uses
            // different wording from the lookups.
            Assert.Equal("Account already exists", Assert.Throws<Exception>(() => users.CreateUser("bob@example.com", false)).Message);
            Assert.Equal("Account does not exist", Assert.Throws<Exception>(() => users.GetUserByEmail("nobody@example.com")).Message);
            Assert.Equal("Account does not exist", Assert.Throws<Exception>(() => users.GetUserByID(-5)).Message);
            Assert.Equal("Could not find user", Assert.Throws<Exception>(() => users.IsAdmin("nobody@example.com")).Message);
        }

        [Fact]
        public void ReviewModeIsOnlyForAnActiveRowAndItsKey()
        {
            // Rows are platform, version, the SHA-512 hash of the key and an active flag. This
            // repository takes platform before version, and only the active android 2.1 row
            // qualifies.
            Database.Execute("INSERT INTO reviewmode VALUES ('android', '2.1', SHA2('999', 512), TRUE), ('ios', '2.1', SHA2('999', 512), FALSE)");
            Assert.True(users.ReviewMode("android", "2.1"));
            Assert.False(users.ReviewMode("ios", "2.1"));
            Assert.False(users.ReviewMode("android", "2.0"));

            // A wrong key gives "Incorrect key.", and a login against the inactive ios row also
            // throws.
            users.LoginWithReviewMode("999", "2.1", "android");
            Assert.Equal("Incorrect key.", Assert.Throws<Exception>(() => users.LoginWithReviewMode("998", "2.1", "android")).Message);
            Assert.Throws<Exception>(() => users.LoginWithReviewMode("999", "2.1", "ios"));
        }
    }
}
