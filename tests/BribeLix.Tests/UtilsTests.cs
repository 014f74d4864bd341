/*
 * Unit tests for the helper utilities that need neither server nor database. They cover token
 * expiry checks, unwrapping of exceptions raised by asynchronous calls, and merging of half-day
 * reservations.
 */
using System.IdentityModel.Tokens.Jwt;
using ReservationsLib.Exceptions;
using ReservationsLib.Models.Domain;
using ReservationsLib.Utils;
using Xunit;

namespace BribeLix.Tests
{
    public class UtilsTests
    {
        /// <summary>
        /// Unsigned token with only an expiry. It is accepted by IsValidForHours, so the expiry
        /// helpers read the token without checking any signature.
        /// </summary>
        static string TokenExpiringIn(TimeSpan span) =>
            new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(expires: DateTime.UtcNow.Add(span)));

        [Fact]
        public void TokenIsValidOnlyWithMoreThanTheHoursLeft()
        {
            // Ninety minutes left passes a one-hour check but not a two-hour one. An unreadable
            // string counts as invalid, and an empty one reads as DateTime.MinValue.
            Assert.True(JwtTokenUtils.IsValidForHours(TokenExpiringIn(TimeSpan.FromMinutes(90)), 1));
            Assert.False(JwtTokenUtils.IsValidForHours(TokenExpiringIn(TimeSpan.FromMinutes(90)), 2));
            Assert.False(JwtTokenUtils.IsValidForHours("not a token", 1));
            Assert.Equal(DateTime.MinValue, JwtTokenUtils.GetExpirationDateTimeInUtc(""));
        }

        [Fact]
        public void UnpackExceptionFindsTheApiErrorOrTheInnermostOne()
        {
            // The API exception appends the unresponsive-server hint to a canceled-task message.
            // UnpackException finds it two levels deep and returns that same instance.
            var api = new ReservationsAPIException(1, "A task was canceled.");
            Assert.Same(api, ReservationsAPIExceptionUtils.UnpackException(new AggregateException(new Exception("outer", api))));
            Assert.Equal("A task was canceled. Server may be unresponsive.", api.ErrorMessage);

            // Without an API exception the innermost exception comes back, except that a canceled
            // task turns into one carrying the unresponsive-server text.
            Assert.Equal("inner", ReservationsAPIExceptionUtils.UnpackException(new AggregateException(new Exception("inner"))).Message);
            Assert.Equal("A task was canceled. Server may be unresponsive.",
                ReservationsAPIExceptionUtils.UnpackException(new AggregateException(new TaskCanceledException())).Message);
        }

        [Fact]
        public void ConvertReservationsMergesOnlySameUserDateAndZone()
        {
            var day = new DateTime(2026, 12, 14);
            Reservation Res(int id, int user, string zone, DateTime date, string part) =>
                new Reservation { ReservationID = id, EmployeeId = user, Zone = zone, ReservationDate = date, DayPart = part };
            // Only 1 and 2 share user, date and zone. Row 3 belongs to another user, and 4 and 5
            // differ in zone.
            var list = new List<Reservation>
            {
                Res(1, 7, "2A", day, "MORNING"), Res(2, 7, "2A", day, "AFTERNOON"),
                Res(3, 8, "2A", day, "MORNING"), Res(4, 7, "2C", day.AddDays(1), "MORNING"), Res(5, 7, "2A", day.AddDays(1), "AFTERNOON")
            };

            var merged = ConvertFulldayReservationsUtils.ConvertReservations(list);
            // The list is changed in place and returned, so merged is the input list itself.
            Assert.Same(list, merged);
            Assert.Equal(new[] { "FULLDAY~1~2", "MORNING", "MORNING", "AFTERNOON" }, merged.Select(r => r.DayPart));
        }
    }
}
