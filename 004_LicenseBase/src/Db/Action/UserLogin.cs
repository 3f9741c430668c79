using System;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Web;
using DapperExtensions;
using LicenseBase.Db.Model;
using LicenseBase.Security;
using OnlineBase.Models;

namespace LicenseBase.Db.Action
{
    /// <summary>
    /// Who is logged in, password checks and the failed-login delay. Passwords are stored as
    /// "salt:hash" (base64), the hash being PBKDF2 (Rfc2898DeriveBytes, as StringEncryptor uses).
    /// </summary>
    public static class UserLogin
    {
        // Failed-login delay, the same rule as Pelvilin.AltaLin.FailedLoginAttempts: after 5
        // failures each further one adds 10 seconds, at most 60.
        private const int AllowedRetries = 5;
        private const int SecondsPerFail = 10;
        private const int MaxSeconds = 60;
        private const int HashIterations = 10000;

        [ThreadStatic]
        private static LicenseBaseUser scopeUser;

        /// <summary>
        /// The user of the innermost Scope on this thread, else the authenticated user of the
        /// request; null when there is neither.
        /// </summary>
        public static LicenseBaseUser CurrentUser
        {
            get
            {
                if (scopeUser != null)
                    return scopeUser;
                var context = HttpContext.Current;
                var principal = context == null ? null : context.User as ClaimsPrincipal;
                if (principal == null || principal.Identity == null || !principal.Identity.IsAuthenticated)
                    return null;
                var user = context.Items["_LicenseBaseUser"] as LicenseBaseUser;
                if (user == null)
                {
                    user = new LicenseBaseUser(principal);
                    context.Items["_LicenseBaseUser"] = user;
                }
                return user;
            }
        }

        /// <summary>
        /// Runs code as the given user on this thread until disposed; scopes nest.
        /// </summary>
        public class Scope : IDisposable
        {
            private readonly LicenseBaseUser previous;

            public Scope(LicenseBaseUser user)
            {
                previous = scopeUser;
                scopeUser = user;
            }

            public Scope(DbUser user) : this(user == null ? null : new LicenseBaseUser(user)) { }

            public void Dispose()
            {
                scopeUser = previous;
            }
        }

        public static string HashPassword(string password)
        {
            var salt = new byte[16];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(salt);
            return Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(Hash(password, salt));
        }

        public static bool VerifyPassword(string password, string stored)
        {
            if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(stored))
                return false;
            var parts = stored.Split(':');
            if (parts.Length != 2)
                return false;
            return Convert.ToBase64String(Hash(password, Convert.FromBase64String(parts[0]))) == parts[1];
        }

        private static byte[] Hash(string password, byte[] salt)
        {
            using (var kdf = new Rfc2898DeriveBytes(password, salt, HashIterations))
                return kdf.GetBytes(32);
        }

        /// <summary>
        /// The user with this email when the password matches, else null. Disabled users are
        /// refused.
        /// </summary>
        public static DbUser GetUserAndValidatePassword(string email, string password)
        {
            if (string.IsNullOrEmpty(email))
                return null;
            var user = LicenseContext.Current.GetUserByEmail(email.Trim().ToLower());
            if (user == null || user.DisableDate != null || !VerifyPassword(password, user.Password))
                return null;
            return user;
        }

        public static DbUser GetUserByExternalLogin(string loginProvider, string providerKey)
        {
            var entry = LicenseContext.Current.GetExternalLogin(loginProvider, providerKey);
            return entry == null ? null : LicenseContext.Current.GetUserById(entry.UserId);
        }

        /// <summary>
        /// Clears the failed attempts of the email and stamps the user's last login.
        /// </summary>
        public static void UserSuccessLogin(string email, DbUser user)
        {
            if (email != null)
                LicenseContext.Current.DeleteFailedLoginAttempt(email.ToLower());
            if (user != null)
            {
                user.LastLogin = DateTime.Now;
                LicenseContext.Current.Connection.Update(user);
            }
        }

        public static void UserFailedLogin(string email)
        {
            if (email == null)
                return;
            email = email.ToLower();
            var attempt = LicenseContext.Current.GetFailedLoginAttemptByEmail(email);
            if (attempt == null)
            {
                attempt = new FailedLoginAttempt { Id = Guid.NewGuid(), Email = email, Count = 1, LastFailed = DateTime.UtcNow };
                LicenseContext.Current.Connection.Insert(attempt);
            }
            else
            {
                attempt.Count++;
                attempt.LastFailed = DateTime.UtcNow;
                LicenseContext.Current.Connection.Update(attempt);
            }
        }

        /// <summary>
        /// Seconds the email must wait before the next login attempt; 0 when it may try now.
        /// </summary>
        public static int GetSecondsToNextLoginAttempt(string email)
        {
            if (email == null)
                return 0;
            var attempt = LicenseContext.Current.GetFailedLoginAttemptByEmail(email.ToLower());
            if (attempt == null || attempt.Count < AllowedRetries)
                return 0;
            int lockout = (attempt.Count - AllowedRetries + 1) * SecondsPerFail;
            int wait = lockout - (int)(DateTime.UtcNow - attempt.LastFailed).TotalSeconds;
            return Math.Max(0, Math.Min(MaxSeconds, wait));
        }

        /// <summary>
        /// Mails the user a one-time link "url?guid=..." that resets the password
        /// (UserAction.ResetPassword). An unknown email gets no mail.
        /// </summary>
        public static void CreateTempLoginUrl(string email, string url, Applications app)
        {
            var user = UserAction.Get(email);
            if (user == null)
                return;
            var guid = new UserAction(user).CreatePasswordReset();
            MailAction.SendRetrievalEmail(user, url + "?guid=" + guid, app);
        }
    }
}
