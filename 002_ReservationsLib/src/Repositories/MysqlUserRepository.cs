/*
 * Stores user accounts, sign-in devices and review-mode checks in MySQL. Each method opens its own
 * connection from the configured connection string, runs parameterized commands and closes the
 * connection in a finally block. On an error, each method logs it and rethrows it to the caller.
 * Users are kept by plain email, while device rows hold SHA2-512 hashes of both the email and the
 * secret key, so device lookups, sign-out and user deletion hash their inputs on the server to
 * match. Sign-in creates the user row if needed and then records the device; later calls verify or
 * remove that device.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MySqlConnector;
using Serilog;
using ReservationsLib.Models.Settings;
using ReservationsLib.Interfaces;
using ReservationsLib.Models.Domain;
using System;

namespace ReservationsLib.Repositories
{
    public class MysqlUserRepository : IUserRepository
    {
        /// <summary>
        /// Only the connection string is read from these settings; no connection is held between
        /// calls.
        /// </summary>
        private AppSettings _appSettings;
        private static readonly ILogger _logger = Log.ForContext(typeof(MysqlUserRepository));

        public MysqlUserRepository(AppSettings appSettings)
        {
            _appSettings = appSettings;
        }

        /// <summary>
        /// Registers a device for an email. It first creates the user as a non-admin when no row
        /// has that email, then inserts a device row with the hashed key and email. Nothing looks
        /// for an existing device row, so signing in twice with the same key tries a second insert.
        /// </summary>
        public void SignIn(string email, string secretKey)
        {
            _logger.Information("Signing in " + email);
            try
            {
                // The using block disposes the connection even when Open throws before the inner
                // try is reached.
                using (var connection = new MySqlConnection(_appSettings.ConnectionString))
                {
                var list = new List<User>();
                _logger.Debug("About to open connection");
                connection.Open();
                _logger.Debug("Connection opened");

                try
                {
                    bool checkIfExists;

                    using (var checkIfAccountExists = new MySqlCommand
                    (
                        "SELECT EXISTS(SELECT * FROM users WHERE email = @EMAIL);", connection
                    ))
                    {
                        checkIfAccountExists.Parameters.AddWithValue("@EMAIL", email);
                        _logger.Debug("Checking if account exists");
                        // EXISTS yields 0 or 1, which Convert.ToBoolean turns into false or true.
                        checkIfExists = Convert.ToBoolean(checkIfAccountExists.ExecuteScalar());
                    }

                    // The first sign-in for an unknown email creates the account here, with the
                    // admin flag set to false.
                    if (checkIfExists == false)
                    {
                        _logger.Debug("Account does not exist");
                        using (var createAccount = new MySqlCommand
                        (
                            "INSERT INTO users(email, isAdmin) VALUES(@EMAIL, false);", connection
                        ))
                        {
                            createAccount.Parameters.AddWithValue("@EMAIL", email);
                            _logger.Debug("Creating account...");
                            checkIfExists = Convert.ToBoolean(createAccount.ExecuteScalar());
                            _logger.Debug("Account created");
                        }
                    }

                    // The device row links to its user only through SHA2(email, 512), the same
                    // hash that DeleteUserByEmail joins on and that CheckDeviceVerification and
                    // LogOut compare against. The server hashes both values, so the plain key is
                    // never written to the table.
                    using (var addUser = new MySqlCommand
                    (
                        "INSERT INTO devices(secretKey, userEmail) " +
                        "VALUES(SHA2(@SECRETKEY, 512), SHA2(@EMAIL, 512));", connection
                    ))
                    {
                        // Parameters are bound by name, so the order in which they are added does
                        // not matter.
                        addUser.Parameters.AddWithValue("@EMAIL", email);
                        addUser.Parameters.AddWithValue("SECRETKEY", secretKey);

                        _logger.Debug("Adding device...");
                        addUser.ExecuteNonQuery();
                        _logger.Debug("Device added");
                    }


                }
                finally
                {
                    // Close runs even when a command throws; the enclosing using then disposes the
                    // connection as well.
                    connection.Close();
                    _logger.Debug("Connection closed");
                }
            }
            }
            catch(Exception e)
            {
                 _logger.Error(e, "Unable to change the admin settings due to: " + e.Message);
                throw e;
            }
            
        }

        /// <summary>
        /// Sets the admin flag on the row with this email. An email with no row updates nothing and
        /// raises no error, so the call succeeds silently.
        /// </summary>
        public void SetAdmin(string email, bool admin)
        {
            _logger.Information($"Changing admin to {admin} for {email}");
            try
            {
                using (var connection = new MySqlConnection(_appSettings.ConnectionString))
                {
                    var list = new List<User>();
                    _logger.Debug("About to open connection");
                    connection.Open();
                    _logger.Debug("Connection opened");

                    try
                    {

                        using (var setAdmin = new MySqlCommand
                        (
                            "UPDATE users " +
                            "SET isAdmin = @ADMIN " +
                            "WHERE email = @EMAIL;", connection
                        ))
                        {
                            setAdmin.Parameters.AddWithValue("@EMAIL", email);
                            setAdmin.Parameters.AddWithValue("@ADMIN", admin);

                            _logger.Debug("Changing user settings in database...");
                            setAdmin.ExecuteNonQuery();
                            _logger.Debug("User settings changed");
                        }
                    }
                    finally
                    {
                        connection.Close();
                        _logger.Debug("Connection closed");
                    }
                }
            }
            catch(Exception e)
            {
                 _logger.Error(e, "Unable to change the admin settings due to: " + e.Message);
                throw e;
            }
            
        }

        /// <summary>
        /// Reads every user, sorted by email, into a list of User objects holding email, ID and
        /// admin flag; an empty table gives an empty list, not an error.
        /// </summary>
        public List<User> GetAllUsers()
        {
            _logger.Information("Getting all users");
            try
            {
                using (var connection = new MySqlConnection(_appSettings.ConnectionString))
                {
                var users = new List<User>();

                _logger.Debug("About to open connection");
                connection.Open();
                _logger.Debug("Connection opened");

                try
                {
                    using (var getUsers = new MySqlCommand
                    (
                        "SELECT * FROM users " +
                        "ORDER BY email;", connection
                    ))
                    {

                        _logger.Debug("Getting users...");
                        // Columns are read by name, so the column order of SELECT * does not
                        // matter; a NULL in email or isAdmin would make the typed getter throw.
                        using (MySqlDataReader dr = getUsers.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                var user = new User();
                                user.Email = dr.GetString("email");
                                user.ID = dr.GetInt32("userID");
                                user.IsAdmin = dr.GetBoolean("isAdmin");

                                users.Add(user);

                            }
                        }
                        _logger.Debug("Users loaded");

                        // Returning inside the try still runs the finally, so the connection is
                        // closed before the caller receives the list.
                        return users;
                    }
                }
                finally
                {
                    connection.Close();
                    _logger.Debug("Connection closed");
                }
            }
            }
            catch(Exception e)
            {
                 _logger.Error(e, "Unable to get all users due to: " + e.Message);
                throw e;
            }
            
        }

        /// <summary>
        /// Looks up a user by numeric ID. When no row matches, the exception thrown below passes
        /// through this method's catch, where it is logged and rethrown to the caller.
        /// </summary>
        public User GetUserByID(int userID)
        {
            _logger.Information($"Getting user info from user with ID: {userID}");
            try
            {
                using (var connection = new MySqlConnection(_appSettings.ConnectionString))
                {
                    _logger.Debug("About to open connection");
                    connection.Open();
                    _logger.Debug("Connection opened");

                    try
                    {
                        using (var getUser = new MySqlCommand
                        (
                            "SELECT * FROM users " +
                            "WHERE userID = @USERID;", connection
                        ))
                        {
                            getUser.Parameters.AddWithValue("@USERID", userID);

                            _logger.Debug("Getting user information...");
                            using (MySqlDataReader dr = getUser.ExecuteReader())
                            {
                                // Only the first row is read; any further rows with the same ID
                                // are ignored.
                                if (dr.Read())
                                {
                                    var user = new User();
                                    user.Email = dr.GetString("email");
                                    user.ID = dr.GetInt32("userID");
                                    user.IsAdmin = dr.GetBoolean("isAdmin");
                                    _logger.Debug("User information loaded");

                                    return user;
                                }
                            }

                            throw new Exception("Account does not exist");
                        }
                    }
                    finally
                    {
                        connection.Close();
                        _logger.Debug("Connection closed");
                    }
                }
            }
            catch(Exception e)
            {
                 _logger.Error(e, "Could not get user due to: " + e.Message);
                throw e;
            }
        }

        /// <summary>
        /// Returns true only when a single device row holds both the hashed email and the hashed
        /// key. A key stored by SignIn therefore verifies only when it is passed with the same
        /// email.
        /// </summary>
        public bool CheckDeviceVerification(string email, string secretKey)
        {
            _logger.Information("Checking verificationcode from " + email);
            try
            {
                using (var connection = new MySqlConnection(_appSettings.ConnectionString))
                {
                    _logger.Debug("About to open connection");
                    connection.Open();
                    _logger.Debug("Connection opened");

                    try
                    {
                        using (var getDevice = new MySqlCommand
                        (
                            "SELECT EXISTS(SELECT * FROM devices " +
                            "WHERE userEmail = SHA2(@EMAIL, 512) " +
                            "AND secretKey = SHA2(@KEY, 512));", connection
                        ))
                        {
                            getDevice.Parameters.AddWithValue("@KEY", secretKey);
                            getDevice.Parameters.AddWithValue("@EMAIL", email);


                            bool verified = Convert.ToBoolean(getDevice.ExecuteScalar());

                            _logger.Debug("Verifying device...");
                            if (verified == true)
                            {
                                _logger.Debug("Device verified");
                            }
                            else
                            {
                                _logger.Debug("Device not verified");
                            }

                            return verified;

                        }
                    }
                    finally
                    {
                        connection.Close();
                        _logger.Debug("Connection closed");
                    }
                }
            }
            catch(Exception e)
            {
                 _logger.Error(e.Message);
                throw e;
            }
            
        }

        /// <summary>
        /// Adds a user with the given admin flag, but first throws "Account already exists" when
        /// any row has the email, so each call either inserts one row or fails. Unlike SignIn, it
        /// writes no device row.
        /// </summary>
        public void CreateUser(string email, bool isAdmin)
        {
            _logger.Information("Creating account for " + email);
            try
            {
                using (var connection = new MySqlConnection(_appSettings.ConnectionString))
                {
                    _logger.Debug("About to open connection");
                    connection.Open();
                    _logger.Debug("Connection opened");

                    try
                    {

                        using (var checkIfAccountExists = new MySqlCommand
                        (
                            "SELECT EXISTS(SELECT * FROM users WHERE email = @EMAIL);", connection
                        ))
                        {
                            checkIfAccountExists.Parameters.AddWithValue("@EMAIL", email);

                            bool checkIfExists = Convert.ToBoolean(checkIfAccountExists.ExecuteScalar());

                            if (checkIfExists == true)
                            {
                                throw new Exception("Account already exists");
                            }

                        }
                        using (var createAccount = new MySqlCommand
                        (
                            "INSERT INTO users(email, isAdmin) VALUES(@EMAIL, @ISADMIN);", connection
                        ))
                        {
                            // The admin flag comes from the caller here, whereas SignIn writes
                            // false.
                            createAccount.Parameters.AddWithValue("@ISADMIN", isAdmin);
                            createAccount.Parameters.AddWithValue("@EMAIL", email);

                            _logger.Debug("Adding user to database...");
                            createAccount.ExecuteNonQuery();
                            _logger.Debug("User added to database");
                        }
                    }
                    finally
                    {
                        connection.Close();
                        _logger.Debug("Connection closed");
                    }
                }
            }
            catch(Exception e)
            {
                 _logger.Error(e, "Unable to create a user due to: " + e.Message);
                throw e;
            }
        }

        /// <summary>
        /// One multi-table DELETE removes the user, that user's reservations (joined by userID) and
        /// devices (joined by the hashed email). The LEFT JOINs let the user row be deleted even
        /// when it has no reservations or devices; an unknown email deletes nothing and raises no
        /// error.
        /// </summary>
        public void DeleteUserByEmail(string email)
        {
            _logger.Information("Deleting user " + email);
            try
            {
                using (var connection = new MySqlConnection(_appSettings.ConnectionString))
                {
                    _logger.Debug("About to open connection");
                    connection.Open();
                    _logger.Debug("Connection opened");

                    try
                    {
                        using (var deleteUser = new MySqlCommand
                        (
                            "DELETE users, reservations, devices FROM users " +
                            "LEFT JOIN reservations ON users.userID = reservations.userID " +
                            "LEFT JOIN devices ON SHA2(users.email, 512) = devices.userEmail " +
                            "WHERE users.email = @EMAIL;", connection
                        ))
                        {
                            deleteUser.Parameters.AddWithValue("@EMAIL", email);

                            _logger.Debug("Deleting user, user devices and user reservations from database...");
                            deleteUser.ExecuteNonQuery();
                            _logger.Debug("User, user devices and user reservations deleted from database");
                        }
                    }
                    finally
                    {
                        connection.Close();
                        _logger.Debug("Connection closed");
                    }
                }
            }
            catch(Exception e)
            {
                 _logger.Error(e, "Could not delete the user due to: " + e.Message);
                throw e;
            }
        }

        /// <summary>
        /// Same lookup as GetUserByID but by email, using the first matching row; no match throws
        /// "Account does not exist", which the catch logs and rethrows.
        /// </summary>
        public User GetUserByEmail(string email)
        {
            _logger.Information("Getting user info from " + email);
            try
            {
                using (var connection = new MySqlConnection(_appSettings.ConnectionString))
                {
                    _logger.Debug("About to open connection");
                    connection.Open();
                    _logger.Debug("Connection opened");

                    try
                    {
                        using (var getUser = new MySqlCommand
                        (
                            "SELECT * FROM users WHERE email = @EMAIL;", connection
                        ))
                        {
                            getUser.Parameters.AddWithValue("@EMAIL", email);
                            
                            _logger.Debug("Getting user information...");
                            using (MySqlDataReader dr = getUser.ExecuteReader())
                            {
                                if (dr.Read())
                                {
                                    return new User
                                    {
                                        Email = dr.GetString("email"),
                                        ID = dr.GetInt32("userID"),
                                        IsAdmin = dr.GetBoolean("isAdmin")
                                    };
                                }
                            }

                            // Reached only when no row was found, because a found row returns
                            // inside the reader block.
                            _logger.Debug("User information loaded");
                            throw new Exception("Account does not exist");
                        }
                    }
                    finally
                    {
                        connection.Close();
                        _logger.Debug("Connection closed");
                    }
                }
            }
            catch(Exception e)
            {
                 _logger.Error(e, "Could not get user due to: " + e.Message);
                throw e;
            }
        }

        /// <summary>
        /// Returns the isAdmin value of the first row with this email and throws "Could not find
        /// user" when there is none, so a missing user is an error rather than false.
        /// </summary>
        public bool IsAdmin(string email)
        {
            _logger.Information("Checking if " + email + " is an admin");
            try
            {
                using (var connection = new MySqlConnection(_appSettings.ConnectionString))
                {
                    _logger.Debug("About to open connection");
                    connection.Open();
                    _logger.Debug("Connection opened");
                    try
                    {
                        // MySQL column names are not case sensitive, so Email here names the same
                        // column as email in the other queries.
                        using (var getAdmin = new MySqlCommand("SELECT isAdmin FROM users WHERE Email = @EMAIL;", connection))
                        {
                            getAdmin.Parameters.AddWithValue("@EMAIL", email);

                            _logger.Debug("Checking if user is admin...");
                            using (MySqlDataReader dr = getAdmin.ExecuteReader())
                            {
                                if (dr.Read())
                                {
                                    _logger.Debug("About to return bool");
                                    return dr.GetBoolean("isAdmin");
                                }
                            }

                            throw new Exception("Could not find user");

                        }
                    }
                    finally
                    {
                        connection.Close();
                        _logger.Debug("Connection closed");
                    }
                }
            }
            catch(Exception e)
            {
                 _logger.Error(e, "Could not check if user is admin due to: " + e.Message);
                throw e;
            }
        }

        /// <summary>
        /// Signs out one device by deleting rows whose hashed key and hashed email both match.
        /// Other devices of the same user remain, and a pair with no row deletes nothing without
        /// error.
        /// </summary>
        public void LogOut(string secretKey, string userEmail)
        {
            _logger.Information("Deleting device of " + userEmail + " from database");
            try
            {
                using (var connection = new MySqlConnection(_appSettings.ConnectionString))
                {
                    _logger.Debug("About to open connection");
                    connection.Open();
                    _logger.Debug("Connection opened");

                    try
                    {
                        // The values are hashed the same way SignIn stored them, so the exact key
                        // and email given at sign-in are needed to remove the row.
                        using (var logOut = new MySqlCommand
                        (
                            "DELETE FROM devices " +
                            "WHERE secretKey = SHA2(@SECRETKEY, 512) " +
                            "AND userEmail = SHA2(@EMAIL, 512);", connection
                        ))
                        {
                            logOut.Parameters.AddWithValue("@SECRETKEY", secretKey);
                            logOut.Parameters.AddWithValue("@EMAIL", userEmail);

                            _logger.Debug("Deleting device...");
                            logOut.ExecuteNonQuery();
                            _logger.Debug("Device deleted");
                        }
                    }
                    finally
                    {
                        connection.Close();
                        _logger.Debug("Connection closed");
                    }
                }
            }
            catch(Exception e)
            {
                 _logger.Error(e, "Could not delete device due to: " + e.Message);
                throw e;
            }
        }

        /// <summary>
        /// Returns true when the reviewmode table has an active row for exactly this platform and
        /// version string; an inactive row or an unlisted version gives false.
        /// </summary>
        public bool ReviewMode(string Platform, string Version)
        {
            _logger.Information("Checking if app is in review mode");
            try
            {
                using (var connection = new MySqlConnection(_appSettings.ConnectionString))
                {
                _logger.Debug("About to open connection");
                connection.Open();
                _logger.Debug("Connection opened");

                try
                {
                    using (var getReviewMode = new MySqlCommand
                    (
                        "SELECT EXISTS(SELECT * FROM reviewmode " +
                        "WHERE platform = @PLATFORM " +
                        "AND version = @VERSION " +
                        "AND isActive = true);", connection
                    ))
                    {
                        getReviewMode.Parameters.AddWithValue("@PLATFORM", Platform);
                        getReviewMode.Parameters.AddWithValue("@VERSION", Version);

                        // EXISTS always returns 1 or 0, which becomes true or false, so no NULL
                        // reaches Convert.ToBoolean.
                        return Convert.ToBoolean(getReviewMode.ExecuteScalar());
                    }
                }
                finally
                {
                    connection.Close();
                    _logger.Debug("Connection closed");
                }
            }
            }
            catch(Exception e)
            {
                 _logger.Error(e, "Could not check if app is in review mode due to: " + e.Message);
                throw e;
            }
        }

        /// <summary>
        /// Succeeds by returning normally when an active reviewmode row for this platform and
        /// version holds SHA2 of the key; a mismatch throws "Incorrect key.", so callers learn the
        /// result only from whether an exception is thrown.
        /// </summary>
        public void LoginWithReviewMode(string SecretKey, string Version, string Platform)
        {
            _logger.Information("Logging in with review mode");
            try
            {
                using (var connection = new MySqlConnection(_appSettings.ConnectionString))
                {
                _logger.Debug("About to open connection");
                connection.Open();
                _logger.Debug("Connection opened");

                try
                {
                    using (var reviewLogin = new MySqlCommand
                    (
                        "SELECT EXISTS(SELECT * FROM reviewmode " +
                        "WHERE platform = @PLATFORM " +
                        "AND Version = @VERSION " +
                        "AND SecretKey = SHA2(@SECRETKEY, 512) " +
                        "AND isActive = true);", connection
                    ))
                    {
                        reviewLogin.Parameters.AddWithValue("@PLATFORM", Platform);
                        reviewLogin.Parameters.AddWithValue("@VERSION", Version);
                        // The key must parse as an int: non-numeric text throws FormatException
                        // and values beyond the int range throw OverflowException, and the catch
                        // logs and rethrows both. MySQL hashes the number's text form, so "0042"
                        // parses to 42 and is hashed as "42".
                        reviewLogin.Parameters.AddWithValue("@SECRETKEY", int.Parse(SecretKey));

                        if (Convert.ToBoolean(reviewLogin.ExecuteScalar()) == false)
                        {
                            throw new Exception("Incorrect key.");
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
            catch(Exception e)
            {
                 _logger.Error(e, "Could not log in with review mode due to: " + e.Message);
                throw e;
            }
        }
    }
}
