/*
 * Wraps the reservations web service in blocking calls on top of AbstractProxy, using
 * AppSettings.ReservationsAPIUrl as the base address. Each method builds an endpoint with a query
 * string or a JSON body, runs the base GET or POST helper, waits on the task, and turns a failed
 * response into ReservationsAPIException. Authenticated calls first get a token from GetToken,
 * which keeps currentToken while it passes a one-hour validity check and otherwise renews it from
 * secretKey and verificationEmail. Only a successful GetTokenFromVerificationCode fills those two
 * fields; until then they hold null and an empty string.
 */
using Newtonsoft.Json;
using ReservationsLib.Exceptions;
using ReservationsLib.Interfaces;
using ReservationsLib.Models.Domain;
using ReservationsLib.Models.Requests;
using ReservationsLib.Models.Responses;
using ReservationsLib.Models.Settings;
using ReservationsLib.Utils;
using Serilog;
using System;
using System.Collections.Generic;

namespace ReservationsLib.Proxies
{
    /// <summary>
    /// Implements IReservationsAPI and adds calls outside it: review mode, both sign-ins,
    /// reservation deletion, user lookup by ID, the token exchange and export.
    /// </summary>
    public class ReservationsAPIProxy : AbstractProxy, IReservationsAPI
    {
        private readonly AppSettings _appsettings;
        private static readonly ILogger _logger = Log.ForContext(typeof(ReservationsAPIProxy));

        /// <summary>
        /// Verification code saved by a successful GetTokenFromVerificationCode and replayed by
        /// GetToken to renew the token; it is null until then.
        /// </summary>
        public string secretKey;
        /// <summary>
        /// Email paired with secretKey when GetToken renews the token.
        /// </summary>
        public string verificationEmail = "";
        /// <summary>
        /// Token attached to authenticated calls; GetToken replaces it once
        /// JwtTokenUtils.IsValidForHours(currentToken, 1) returns false.
        /// </summary>
        public string currentToken = "";

        public ReservationsAPIProxy(AppSettings appsettings) : base(appsettings.ReservationsAPIUrl, 30000)
        {
            _appsettings = appsettings;
        }

        /// <summary>
        /// Unauthenticated check of whether review mode applies. The parameters run (Version,
        /// Platform), the reverse of IUserRepository.ReviewMode, so positional callers must match
        /// this order. Both values go into the query unescaped.
        /// </summary>
        public bool ReviewMode(string Version, string Platform)
        {
            string endpoint = "api/reservationsapi/reviewmode?platform=" + Platform + "&Version=" + Version;

            // Blocks until the request completes; if the task faults, Wait throws an
            // AggregateException wrapping the cause rather than a ReservationsAPIException.
            var task = ExecuteGetRequest<ReviewModeResponse>(endpoint);
            task.Wait();
            ReviewModeResponse response = task.Result;

            // Any nonzero ErrorCode becomes an exception carrying the server's code and message;
            // only zero lets the ReviewMode flag be returned.
            if (response.ErrorCode != 0)
                throw new ReservationsAPIException(response.ErrorCode, response.ErrorMessage);
            return response.ReviewMode;
        }

        /// <summary>
        /// Unauthenticated POST with every value in the query and no body. The whole response is
        /// returned, and none of this proxy's fields change.
        /// </summary>
        public SignInResponse SignInWithReviewMode(string SecretKey, string Version, string Platform)
        {
            string endpoint = "api/ReservationsAPI/signinwithreviewmode?SecretKey=" + SecretKey + "&Version=" + Version + "&Platform=" + Platform;

            var task = ExecutePostRequest<SignInResponse>(endpoint);
            task.Wait();
            SignInResponse response = task.Result;

            if (response.ErrorCode != 0)
                throw new ReservationsAPIException(response.ErrorCode, response.ErrorMessage);
            return response;
        }

        /// <summary>
        /// Posts the given token as an unescaped query value without passing a token to the helper;
        /// the response is returned whole and not stored.
        /// </summary>
        public SignInResponse SignIn(string token)
        {
            string endpoint = "api/reservationsapi/signin?token=" + token;

            var task = ExecutePostRequest<SignInResponse>(endpoint);
            task.Wait();
            SignInResponse response = task.Result;

            if (response.ErrorCode != 0)
                throw new ReservationsAPIException(response.ErrorCode, response.ErrorMessage);
            return response;
        }

        /// <summary>
        /// A bool interpolates as True or False, so SetAdmin(email, true) sends isadmin=True. The
        /// email is escaped with Uri.EscapeDataString, so characters such as + or @ arrive intact.
        /// </summary>
        public void SetAdmin(string email, bool isAdmin)
        {
            string token = GetToken();
            string endpoint = $"api/reservationsapi/setadmin?isadmin={isAdmin}&email={Uri.EscapeDataString(email)}";

            var task = ExecutePostRequest<SetAdminResponse>(endpoint, token);
            task.Wait();
            SetAdminResponse response = task.Result;

            if (response.ErrorCode != 0)
                throw new ReservationsAPIException(response.ErrorCode, response.ErrorMessage);
        }

        /// <summary>
        /// Returns the Users list from the response, which is null if the payload omits it, because
        /// this response type has no default list.
        /// </summary>
        public List<User> GetAllUsers()
        {
            string token = GetToken();
            string endpoint = "api/reservationsapi/getallusers";

            var task = ExecuteGetRequest<GetAllUsersResponse>(endpoint, token);
            task.Wait();
            GetAllUsersResponse response = task.Result;

            if (response.ErrorCode != 0)
                throw new ReservationsAPIException(response.ErrorCode, response.ErrorMessage);
            return task.Result.Users;
        }

        /// <summary>
        /// Sends only the calendar day as yyyy-MM-dd, so any time of day on the same date gives the
        /// same query. dayPart goes in unescaped, and the endpoint name is singular,
        /// getfreedeskbydate.
        /// </summary>
        public List<Desk> GetFreeDesksByDate(DateTime dateTime, string dayPart)
        {
            string token = GetToken();
            string endpoint = "api/reservationsapi/getfreedeskbydate?dateTime=" + dateTime.ToString("yyyy-MM-dd") + "&dayPart=" + dayPart;

            var task = ExecuteGetRequest<GetFreeDesksByDateResponse>(endpoint, token);
            task.Wait();
            GetFreeDesksByDateResponse response = task.Result;

            if (response.ErrorCode != 0)
                throw new ReservationsAPIException(response.ErrorCode, response.ErrorMessage);
            return task.Result.Desks;
        }

        public Desk GetDeskByID(int ID)
        {
            string token = GetToken();
            string endpoint = $"api/reservationsapi/getdeskbyid?ID={ID}";

            var task = ExecuteGetRequest<GetDeskByIDResponse>(endpoint, token);
            task.Wait();
            GetDeskByIDResponse response = task.Result;

            if (response.ErrorCode != 0)
                throw new ReservationsAPIException(response.ErrorCode, response.ErrorMessage);
            return task.Result.Desk;
        }

        /// <summary>
        /// With endDate, both bounds are sent as yyyy-MM-dd; without it, the endDate parameter is
        /// left out entirely rather than sent empty.
        /// </summary>
        public List<Reservation> GetReservationsByDate(DateTime date, DateTime? endDate = null)
        {
            string token = GetToken();
            string endpoint = "";

            if(endDate != null)
            {
                endpoint = "api/reservationsapi/getreservationsbydate?dateTime=" + date.ToString("yyyy-MM-dd") + "&endDate=" + endDate.Value.ToString("yyyy-MM-dd");
            }
            else
            {
                endpoint = "api/reservationsapi/getreservationsbydate?dateTime=" + date.ToString("yyyy-MM-dd");
            }


            var task = ExecuteGetRequest<GetReservationsByDateResponse>(endpoint, token);
            task.Wait();
            GetReservationsByDateResponse response = task.Result;

            if (response.ErrorCode != 0)
                throw new ReservationsAPIException(response.ErrorCode, response.ErrorMessage);
            return task.Result.Reservations;
        }

        /// <summary>
        /// Fetches one user's reservations, optionally for a single day formatted yyyy-MM-dd; the
        /// email is escaped in both branches.
        /// </summary>
        public List<Reservation> GetReservationsByUser(string email, DateTime? date = null)
        {
            string token = GetToken();
            string endpoint = "";

            if(date != null)
            {
                endpoint = "api/reservationsapi/getreservationsbyuser?email=" + Uri.EscapeDataString(email) + "&dateTime=" + date.Value.ToString("yyyy-MM-dd");
            }
            else
            {
                // A null DateTime? interpolates as an empty string, so this branch sends
                // &dateTime= with no value, unlike GetReservationsByDate, which omits its missing
                // parameter.
                endpoint = $"api/reservationsapi/getreservationsbyuser?email={Uri.EscapeDataString(email)}&dateTime={date}";
            }

            var task = ExecuteGetRequest<GetReservationsByUserResponse>(endpoint, token);
            task.Wait();
            GetReservationsByUserResponse response = task.Result;

            if (response.ErrorCode != 0)
                throw new ReservationsAPIException(response.ErrorCode, response.ErrorMessage);
            return task.Result.Reservations;
        }

        /// <summary>
        /// Sends the booking as a JSON body built from MakeReservationRequest. No user is named, so
        /// only the token accompanies the zone, date and day part.
        /// </summary>
        public void MakeReservation(string Zone, DateTime date, string dayPart)
        {
            string endpoint = "api/reservationsapi/makereservation";
            string token = GetToken();
            var model = new MakeReservationRequest()
            {
                Zone = Zone,
                Date = date.ToString("yyyy-MM-dd"),
                DayPart = dayPart,
            };

            var task = ExecutePostOrPutRequest<MakeReservationRequest, MakeReservationResponse>(System.Net.Http.HttpMethod.Post, endpoint, model, token);
            task.Wait();
            MakeReservationResponse response = task.Result;

            // Success is judged by IsSuccess, not ErrorCode: a reply with ErrorCode 0 but
            // IsSuccess false still throws, and then carries code 0.
            if (response.IsSuccess != true)
                throw new ReservationsAPIException(response.ErrorCode, response.ErrorMessage);
        }

        /// <summary>
        /// Both IDs are always sent: DeleteReservation(7) posts
        /// firstReservationID=7&amp;secondReservationID=-1, so -1 reaches the server when no second
        /// ID is given. As with MakeReservation, IsSuccess decides success.
        /// </summary>
        public void DeleteReservation(int firstReservationID, int secondReservationID = -1)
        {
            string token = GetToken();
            string endpoint = $"api/reservationsapi/deletereservation?firstReservationID={firstReservationID}&secondReservationID={secondReservationID}";

            var task = ExecutePostRequest<DeleteReservationResponse>(endpoint, token);
            task.Wait();
            DeleteReservationResponse response = task.Result;

            if (response.IsSuccess != true)
                throw new ReservationsAPIException(response.ErrorCode, response.ErrorMessage);
        }

        /// <summary>
        /// Returns the lower-case isAdmin field; a missing field deserializes as false.
        /// </summary>
        public bool IsAdmin(string email)
        {
            string token = GetToken();
            string endpoint = "api/reservationsapi/isadmin?email=" + Uri.EscapeDataString(email);

            var task = ExecuteGetRequest<IsAdminResponse>(endpoint, token);
            task.Wait();
            IsAdminResponse response = task.Result;

            if (response.ErrorCode != 0)
                throw new ReservationsAPIException(response.ErrorCode, response.ErrorMessage);
            return task.Result.isAdmin;
        }

        /// <summary>
        /// Returns the User from the response, which is null if the payload omits it.
        /// </summary>
        public User GetUserByEmail(string email)
        {
            string token = GetToken();
            string endpoint = "api/reservationsapi/getuserbyemail?email=" + Uri.EscapeDataString(email);

            var task = ExecuteGetRequest<GetUserResponse>(endpoint, token);
            task.Wait();
            GetUserResponse response = task.Result;

            if (response.ErrorCode != 0)
                throw new ReservationsAPIException(response.ErrorCode, response.ErrorMessage);
            return task.Result.User;
        }

        public User GetUserByID(int ID)
        {
            string token = GetToken();
            string endpoint = $"api/reservationsapi/getuserbyid?ID={ID}";

            var task = ExecuteGetRequest<GetUserResponse>(endpoint, token);
            task.Wait();
            GetUserResponse response = task.Result;

            if (response.ErrorCode != 0)
                throw new ReservationsAPIException(response.ErrorCode, response.ErrorMessage);
            return task.Result.User;
        }

        /// <summary>
        /// Exchanges a code and email for a token without authentication; the code is unescaped and
        /// the email escaped. Only on ErrorCode 0 are the code, email and token copied into the
        /// fields, so a failed attempt keeps the earlier credentials. GetToken reuses this with the
        /// stored values to renew.
        /// </summary>
        public string GetTokenFromVerificationCode(string code, string email)
        {
            string endpoint = "api/reservationsapi/gettokenfromverificationcode?secretKey=" + code + "&email=" + Uri.EscapeDataString(email);

            var task = ExecuteGetRequest<GetTokenFromVerificationCodeResponse>(endpoint);
            task.Wait();
            GetTokenFromVerificationCodeResponse response = task.Result;

            if (response.ErrorCode == 0)
            {
                secretKey = code;
                verificationEmail = email;
                currentToken = response.Token;
                return currentToken;
            }       
            else
                throw new ReservationsAPIException(response.ErrorCode, response.ErrorMessage);
        }

        /// <summary>
        /// Posts the deletion with the email escaped in the query; only ErrorCode decides success.
        /// </summary>
        public void DeleteUserByEmail(string email)
        {
            string token = GetToken();
            string endpoint = "api/reservationsapi/deleteuserbyemail?email=" + Uri.EscapeDataString(email);

            var task = ExecutePostRequest<DeleteUserByEmailResponse>(endpoint, token);
            task.Wait();
            DeleteUserByEmailResponse response = task.Result;

            if (response.ErrorCode != 0)
                throw new ReservationsAPIException(response.ErrorCode, response.ErrorMessage);
        }

        /// <summary>
        /// The secretKey parameter hides the field of the same name, so the key sent is the
        /// caller's, and it goes unescaped. Success depends only on ErrorCode. The stored token,
        /// code and email stay unchanged afterwards.
        /// </summary>
        public void LogOut(string secretKey, string email)
        {
            string token = GetToken();
            string endpoint = "api/reservationsapi/logout?secretKey=" + secretKey +"&email="+Uri.EscapeDataString(email);

            var task = ExecutePostRequest<DeleteUserByEmailResponse>(endpoint, token);
            task.Wait();
            DeleteUserByEmailResponse response = task.Result;

            if (response.ErrorCode != 0)
                throw new ReservationsAPIException(response.ErrorCode, response.ErrorMessage);
        }

        /// <summary>
        /// Posts the reservations with the date strings exactly as given, without reformatting
        /// them; endDateString stays null when omitted. Success is judged by ErrorCode.
        /// </summary>
        public void ExportReservations(string dateString, List<Reservation> reservations, string endDateString = null)
        {
            string token = GetToken();
            var model = new ExportReservationsRequest()
            {
                DateString = dateString,
                Reservations = reservations,
                EndDateString = endDateString
            };
            string endpoint = "api/reservationsapi/exportreservations";

            var task = ExecutePostOrPutRequest<ExportReservationsRequest, ExportReservationsResponse>(System.Net.Http.HttpMethod.Post, endpoint, model, token);
            task.Wait();
            ExportReservationsResponse response = task.Result;

            if (response.ErrorCode != 0)
                throw new ReservationsAPIException(response.ErrorCode, response.ErrorMessage);
        }

        /// <summary>
        /// Returns currentToken while JwtTokenUtils.IsValidForHours(currentToken, 1) holds;
        /// otherwise it renews through GetTokenFromVerificationCode, which also rewrites the stored
        /// fields. A failed renewal throws, so the calling method never sends its request.
        /// </summary>
        private string GetToken()
        {
            if (!JwtTokenUtils.IsValidForHours(currentToken, 1))
                currentToken = GetTokenFromVerificationCode(secretKey, verificationEmail);
            return currentToken;
        }

    }
}
