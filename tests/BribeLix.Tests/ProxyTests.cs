/*
 * Exercises the API proxy end to end against a test server backed by a database that is reset for
 * every test. The constructor seeds one admin and one non-admin account. It signs the admin in
 * with an identity token from the test server and copies the returned secret key and email onto
 * the proxy. The proxy later trades those two fields for its own access tokens. Signed builds
 * tokens by hand, so a test can plant a near-expiry or foreign token in currentToken and watch how
 * the next call reacts.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Microsoft.IdentityModel.Tokens;
using ReservationsLib.Exceptions;
using ReservationsLib.Proxies;
using ReservationsLib.Utils;
using Xunit;

namespace BribeLix.Tests
{
    public class ProxyTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance of this class for each test, so each test gets its own
        /// server, which Dispose shuts down afterwards.
        /// </summary>
        readonly ApiServer server = new ApiServer();
        readonly ReservationsAPIProxy proxy;

        public ProxyTests()
        {
            Database.Reset();
            Database.Execute("INSERT INTO users(email, isAdmin) VALUES ('admin@example.com', TRUE), ('ann+desk@example.com', FALSE)");
            proxy = server.Proxy();
            var signIn = proxy.SignIn(ApiServer.IdToken("admin@example.com"));
            // Later calls exchange this key and email for an access token, so spoiling either one
            // makes that exchange fail.
            proxy.secretKey = signIn.SecretKey;
            proxy.verificationEmail = signIn.Email;
        }

        public void Dispose() => server.Dispose();

        /// <summary>
        /// Builds an HMAC-SHA256 token carrying the admin email and an admin claim, signed with the
        /// UTF-8 bytes of secret. With the application secret the server accepts it; with any other
        /// secret the server rejects it.
        /// </summary>
        static string Signed(string secret, DateTime expires) => new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(
            claims: new[] { new Claim("email", "admin@example.com"), new Claim("admin", "1") }, expires: expires,
            signingCredentials: new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(secret)), SecurityAlgorithms.HmacSha256)));

        [Fact]
        public void TokenIsFetchedOnFirstUseAndRenewedNearExpiry()
        {
            // No token is held before the first call. The first API call fetches one that carries
            // admin "1" and has more than an hour of life left.
            Assert.Equal("", proxy.currentToken);
            Assert.Equal(2, proxy.GetAllUsers().Count);
            var first = new JwtSecurityTokenHandler().ReadJwtToken(proxy.currentToken);
            Assert.Equal("1", first.Claims.First(c => c.Type == "admin").Value);
            Assert.True(JwtTokenUtils.IsValidForHours(proxy.currentToken, 1));

            // A correctly signed token with only thirty minutes left is replaced during the next
            // call instead of being sent unchanged.
            string nearExpiry = Signed(Database.Settings.ApplicationSecret, DateTime.UtcNow.AddMinutes(30));
            proxy.currentToken = nearExpiry;
            Assert.True(proxy.IsAdmin("admin@example.com"));
            Assert.NotEqual(nearExpiry, proxy.currentToken);
        }

        [Fact]
        public void RefusedKeyOrForeignTokenGiveTheTextsThePagesLookFor()
        {
            // A key the server rejects makes the token fetch fail. The error may arrive wrapped,
            // so it is unpacked to the API exception before its text is checked.
            proxy.secretKey = "1";
            var refused = ReservationsAPIExceptionUtils.UnpackException(Assert.ThrowsAny<Exception>(() => proxy.GetAllUsers()));
            Assert.Equal("Unable to create token, email or verification code might be invalid", ((ReservationsAPIException)refused).ErrorMessage);

            // With five hours left the proxy keeps and sends this token, so the refusal comes from
            // the server and is thrown unwrapped.
            proxy.currentToken = Signed("another-secret-that-the-server-does-not-know-0123", DateTime.UtcNow.AddHours(5));
            var foreign = Assert.Throws<ReservationsAPIException>(() => proxy.GetAllUsers());
            Assert.Equal("You are not authenticated. Make sure you have internet.", foreign.ErrorMessage);
        }

        [Fact]
        public void ReviewModeSignsInTheReviewAccount()
        {
            // Columns are platform, version, the SHA-512 hash of the key and an active flag. The
            // proxy takes version before platform, so only the android query answers true.
            Database.Execute("INSERT INTO reviewmode VALUES ('android', '1.0', SHA2('123456', 512), TRUE)");
            Assert.True(proxy.ReviewMode("1.0", "android"));
            Assert.False(proxy.ReviewMode("1.0", "ios"));

            var signIn = proxy.SignInWithReviewMode("123456", "1.0", "android");
            Assert.Equal("review@example.com", signIn.Email);
            // The review account receives a secret key made of digits only.
            Assert.Equal(signIn.SecretKey, new string(signIn.SecretKey.Where(char.IsDigit).ToArray()));
            Assert.Equal("Incorrect key.", Assert.Throws<ReservationsAPIException>(() => proxy.SignInWithReviewMode("1", "1.0", "android")).ErrorMessage);
        }

        [Fact]
        public void ReservationCallsBookListAndCancel()
        {
            var day = Database.Today.AddDays(1);
            var free = proxy.GetFreeDesksByDate(day, "FULLDAY");
            // On an untouched day two desks are free in 2A Long Wing and one among the unassigned
            // ones. ID and DeskID are separate values, and a lookup by ID returns the same desk
            // number.
            Assert.Equal(new[] { "2A Long Wing", "2A Long Wing", "Unassigned desks" }, free.Select(d => d.ZoneName));
            Assert.Equal(free[0].DeskID, proxy.GetDeskByID(free[0].ID).DeskID);

            proxy.MakeReservation("2A Long Wing", day, "FULLDAY");
            // Once a full day is held, even a half-day booking on that date is refused.
            var again = Assert.Throws<ReservationsAPIException>(() => proxy.MakeReservation("2A Long Wing", day, "MORNING"));
            Assert.Equal("You already have a reservation at that time.", again.ErrorMessage);

            var mine = proxy.GetReservationsByUser("admin@example.com");
            // The full-day booking comes back as two rows, and a range that starts on the
            // following day holds none.
            Assert.Equal(2, mine.Count);
            Assert.Equal(2, proxy.GetReservationsByUser("admin@example.com", day).Count);
            Assert.Equal(2, proxy.GetReservationsByDate(day).Count);
            Assert.Empty(proxy.GetReservationsByDate(day.AddDays(1), day.AddDays(2)));

            proxy.DeleteReservation(mine[0].ReservationID);
            // Passing -1 as the second ID still removes the first one given, which leaves the user
            // with no bookings.
            proxy.DeleteReservation(mine[1].ReservationID, -1);
            Assert.Empty(proxy.GetReservationsByUser("admin@example.com"));
        }

        [Fact]
        public void UserCallsReadChangeAndDeleteAccounts()
        {
            var ann = proxy.GetUserByEmail("ann+desk@example.com");
            Assert.Equal("ann+desk@example.com", proxy.GetUserByID(ann.ID).Email);
            proxy.SetAdmin("ann+desk@example.com", true);
            Assert.True(proxy.IsAdmin("ann+desk@example.com"));
            Database.Execute("INSERT INTO reservations(userID, date, deskID, dayPart) SELECT @U, @D, MIN(ID), 'MORNING' FROM desks", ("@U", ann.ID), ("@D", Database.Today));
            Assert.Single(proxy.GetReservationsByUser("ann+desk@example.com", Database.Today));
            Assert.Equal("Account does not exist", Assert.Throws<ReservationsAPIException>(() => proxy.GetUserByEmail("nobody@example.com")).ErrorMessage);

            proxy.DeleteUserByEmail("ann+desk@example.com");
            Assert.Equal(new[] { "admin@example.com" }, proxy.GetAllUsers().Select(u => u.Email));

            // Logging out drops the device key, and clearing currentToken forces a fresh fetch,
            // which fails with the same text as a refused key.
            proxy.LogOut(proxy.secretKey, "admin@example.com");
            proxy.currentToken = "";
            var loggedOut = ReservationsAPIExceptionUtils.UnpackException(Assert.ThrowsAny<Exception>(() => proxy.GetAllUsers()));
            Assert.Equal("Unable to create token, email or verification code might be invalid", ((ReservationsAPIException)loggedOut).ErrorMessage);
        }
    }
}
