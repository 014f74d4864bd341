/*
 * Contract for user storage and sign-in. It covers creating, looking up, deleting and promoting
 * users, and signing in and logging out with an email and secret key. It also checks a device's
 * key for an email, and provides a review-mode check and a review-mode login keyed by platform and
 * version.
 */
using ReservationsLib.Models.Domain;
using ReservationsLib.Models.Requests;
using System.Collections.Generic;

namespace ReservationsLib.Interfaces
{
    public interface IUserRepository
    {
        void SignIn(string email, string secretKey);
        void SetAdmin(string email, bool isAdmin);
        List<User> GetAllUsers();
        bool IsAdmin(string email);
        User GetUserByEmail(string email);
        User GetUserByID(int userID);
        bool CheckDeviceVerification(string email, string secretKey);
        void DeleteUserByEmail(string email);
        void CreateUser(string email, bool isAdmin);
        void LogOut(string secretKey, string userEmail);
        bool ReviewMode(string Platform, string Version);
        void LoginWithReviewMode(string SecretKey, string Version, string Platform);
    }
}
