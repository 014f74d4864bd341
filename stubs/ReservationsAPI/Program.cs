// Stand-in for the reservations web API server, which is not part of this code: it serves every
// endpoint that ReservationsAPIProxy calls and hands each on to the library's own repositories on
// MariaDB. Failures answer HTTP 200 with a non-zero ErrorCode and the text in ErrorMessage, as the
// proxy expects. The sign-in token is the id_token that the sign-in stand-in puts into the login
// redirect; its signature is not checked, because that needs Microsoft's servers.
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Microsoft.IdentityModel.Tokens;
using ReservationsLib.Models.Domain;
using ReservationsLib.Models.Requests;
using ReservationsLib.Models.Responses;
using ReservationsLib.Models.Settings;
using ReservationsLib.Repositories;
using ReservationsLib.Services;
using ReservationsLib.Utils;

namespace ReservationsAPI
{
    public class Program
    {
        const string Api = "api/reservationsapi/";
        const string NotAuthenticated = "You are not authenticated. Make sure you have internet.";
        const string InvalidVerification = "Unable to create token, email or verification code might be invalid";

        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        /// <summary>
        /// Settings come from appsettings.json beside the program, overridable on the command line
        /// (e.g. --urls http://127.0.0.1:5080 --ConnectionString "...").
        /// </summary>
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            var app = builder.Build();
            var settings = app.Configuration.Get<AppSettings>();
            string reviewAccount = app.Configuration["ReviewAccount"];
            var users = new MysqlUserRepository(settings);
            var desks = new MysqlDeskRepository(settings);
            var reservations = new MysqlReservationRepository(settings);
            var mail = new MailService(settings);
            var signingKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(settings.ApplicationSecret));
            var tokens = new JwtSecurityTokenHandler { MapInboundClaims = false };

            SignInResponse SignIn(string email)
            {
                string secretKey = RandomNumberGenerator.GetInt32(1, int.MaxValue).ToString();
                users.SignIn(email, secretKey);
                return new SignInResponse { SecretKey = secretKey, Email = email };
            }

            // The e-mail of a valid bearer token, or null.
            string Authenticate(HttpRequest request)
            {
                string header = request.Headers.Authorization;
                if (header == null || !header.StartsWith("Bearer "))
                    return null;
                try
                {
                    var principal = tokens.ValidateToken(header.Substring(7), new TokenValidationParameters
                    {
                        ValidateIssuer = false,
                        ValidateAudience = false,
                        IssuerSigningKey = signingKey
                    }, out _);
                    return principal.FindFirst("email")?.Value;
                }
                catch (Exception)
                {
                    return null;
                }
            }

            IResult Authorized<T>(HttpRequest request, Func<string, T> work) where T : AbstractResponse, new()
            {
                string email = Authenticate(request);
                if (email == null)
                    return Results.Json(new T { ErrorCode = 401, ErrorMessage = NotAuthenticated });
                return Answer(() => work(email));
            }

            app.MapGet(Api + "reviewmode", (string platform, string version) =>
                Answer(() => new ReviewModeResponse { ReviewMode = users.ReviewMode(platform, version) }));

            app.MapPost(Api + "signinwithreviewmode", (string secretKey, string version, string platform) =>
                Answer(() =>
                {
                    users.LoginWithReviewMode(secretKey, version, platform);
                    return SignIn(reviewAccount);
                }));

            app.MapPost(Api + "signin", (string token) =>
                Answer(() => SignIn(tokens.ReadJwtToken(token).Claims.First(c => c.Type == "email").Value)));

            app.MapGet(Api + "gettokenfromverificationcode", (string secretKey, string email) =>
                Answer(() =>
                {
                    if (!users.CheckDeviceVerification(email ?? "", secretKey ?? ""))
                        throw new Exception(InvalidVerification);
                    var claims = new[]
                    {
                        new Claim("email", email),
                        new Claim("admin", users.IsAdmin(email) ? "1" : "0")
                    };
                    var jwt = new JwtSecurityToken(claims: claims, expires: DateTime.UtcNow.AddHours(8),
                        signingCredentials: new SigningCredentials(signingKey, SecurityAlgorithms.HmacSha256));
                    return new GetTokenFromVerificationCodeResponse { Token = tokens.WriteToken(jwt) };
                }));

            app.MapPost(Api + "setadmin", (HttpRequest r, bool isAdmin, string email) =>
                Authorized(r, _ =>
                {
                    users.SetAdmin(email, isAdmin);
                    return new SetAdminResponse { IsSuccess = true };
                }));

            app.MapGet(Api + "getallusers", (HttpRequest r) =>
                Authorized(r, _ => new GetAllUsersResponse { Users = users.GetAllUsers() }));

            app.MapGet(Api + "getfreedeskbydate", (HttpRequest r, DateTime dateTime, string dayPart) =>
                Authorized(r, _ => new GetFreeDesksByDateResponse { Desks = desks.GetFreeDesksByDate(dateTime, dayPart) }));

            app.MapGet(Api + "getdeskbyid", (HttpRequest r, int id) =>
                Authorized(r, _ => new GetDeskByIDResponse { Desk = desks.GetDeskByID(id) }));

            app.MapGet(Api + "getreservationsbydate", (HttpRequest r, DateTime dateTime, DateTime? endDate) =>
                Authorized(r, _ => new GetReservationsByDateResponse { Reservations = reservations.GetReservationsByDate(dateTime, endDate) }));

            // The proxy sends an empty dateTime when it has no date.
            app.MapGet(Api + "getreservationsbyuser", (HttpRequest r, string email, string dateTime) =>
                Authorized(r, _ => new GetReservationsByUserResponse
                {
                    Reservations = reservations.GetReservationsByUser(email, string.IsNullOrEmpty(dateTime) ? null : DateTime.Parse(dateTime))
                }));

            app.MapPost(Api + "makereservation", (HttpRequest r, MakeReservationRequest body) =>
                Authorized(r, email =>
                {
                    reservations.MakeReservation(body.Zone, users.GetUserByEmail(email), DateTime.Parse(body.Date), body.DayPart);
                    return new MakeReservationResponse { IsSuccess = true };
                }));

            app.MapPost(Api + "deletereservation", (HttpRequest r, int firstReservationID, int secondReservationID) =>
                Authorized(r, _ =>
                {
                    reservations.DeleteReservation(firstReservationID, secondReservationID);
                    return new DeleteReservationResponse { IsSuccess = true };
                }));

            app.MapGet(Api + "isadmin", (HttpRequest r, string email) =>
                Authorized(r, _ => new IsAdminResponse { isAdmin = users.IsAdmin(email) }));

            app.MapGet(Api + "getuserbyemail", (HttpRequest r, string email) =>
                Authorized(r, _ => new GetUserResponse { User = users.GetUserByEmail(email) }));

            app.MapGet(Api + "getuserbyid", (HttpRequest r, int id) =>
                Authorized(r, _ => new GetUserResponse { User = users.GetUserByID(id) }));

            app.MapPost(Api + "deleteuserbyemail", (HttpRequest r, string email) =>
                Authorized(r, _ =>
                {
                    users.DeleteUserByEmail(email);
                    return new DeleteUserByEmailResponse { IsSuccess = true };
                }));

            app.MapPost(Api + "logout", (HttpRequest r, string secretKey, string email) =>
                Authorized(r, _ =>
                {
                    users.LogOut(secretKey, email);
                    return new LogOutResponse { IsSucceed = true };
                }));

            // Mails the posted reservations as a CSV to the user of the token.
            app.MapPost(Api + "exportreservations", (HttpRequest r, ExportReservationsRequest body) =>
                Authorized(r, email =>
                {
                    var rows = body.Reservations.Select(res => new MailCSVReservationItem
                    {
                        Email = users.GetUserByID(res.EmployeeId).Email,
                        Time = TimeSpanOf(res.DayPart),
                        Date = res.ReservationDate.ToString("dd-MM-yyyy"),
                        Desk = res.deskID.ToString(),
                        ZoneID = res.Zone,
                        ZoneName = res.ZoneName
                    }).ToList();
                    string period = body.EndDateString == null ? body.DateString : body.DateString + " - " + body.EndDateString;
                    mail.MailTo(email, "Reservations " + period, "<p>The reservations of " + period + " are attached.</p>",
                        CreateCSVFileUtils.CreateReservationsCSV(rows, "reservations.csv"));
                    return new ExportReservationsResponse { IsSuccess = true };
                }));

            return app;
        }

        static IResult Answer<T>(Func<T> work) where T : AbstractResponse, new()
        {
            try
            {
                return Results.Json(work());
            }
            catch (Exception e)
            {
                return Results.Json(new T { ErrorCode = 1, ErrorMessage = e.Message });
            }
        }

        // The time span of a day part as the app's rows show it.
        static string TimeSpanOf(string dayPart)
        {
            if (dayPart.ToUpper() == "MORNING")
                return "8:00-12:00";
            if (dayPart.ToUpper() == "AFTERNOON")
                return "12:30-18:00";
            return "8:00-18:00";
        }
    }
}
