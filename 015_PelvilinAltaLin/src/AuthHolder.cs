/*
 * Holds the process-wide auth configuration and stores behind a static Instance that must be
 * assigned before Auth, the cookie provider or RefreshTokens read it. The constructor sets
 * defaults: five-minute cookie refresh, a machine-key single-use token store, login path
 * /Account/Login, cookie name token, one-year persistent expiry, six-hour OAuth tokens,
 * sixty-second OAuth single-use tokens and seven-day non-persistent lifetime. UserAuth,
 * Applications and RefreshTokens stay null until set.
 */
using Pelvilin.AltaLin.Model;
using System;

namespace Pelvilin.AltaLin
{
    public class AuthHolder
    {

        public UserAuth UserAuth { get; set; }

        public Applications Applications { get; set; }

        public RefreshTokens RefreshTokens { get; set; }

        public SingleUseTokens SingleUseTokens { get; set; }

        public TimeSpan OAuthSingleUseTokenLifeTime { get; set; }

        public TimeSpan OAuthTokenLifeTime { get; set; }

        public string OAuthLoginPath { get; set; }

        public TimeSpan NonPersistentLifeTime { get; set; }

        public FailedLoginAttempts FailedLoginAttemptshHandler { get; set; }

        private static AuthHolder g_instance;
        public static AuthHolder Instance { get { return g_instance; } set { g_instance = value; } }

        public TimeSpan CookieRefreshTime { get; set; }

        public string LoginPath { get; set; }

        public string CookieName { get; set; }

        public TimeSpan PersistantExpireTimeSpan { get; set; }

        public AuthHolder()
        {

            CookieRefreshTime = TimeSpan.FromMinutes(5);
            SingleUseTokens = new MachineKeySingleUseTokens();
            LoginPath = "/Account/Login";
            CookieName = "token";
            OAuthLoginPath = "/oauth";
            PersistantExpireTimeSpan = TimeSpan.FromDays(365);

            OAuthTokenLifeTime = TimeSpan.FromHours(6);
            OAuthSingleUseTokenLifeTime = TimeSpan.FromSeconds(60);
            NonPersistentLifeTime = TimeSpan.FromDays(7);
        }


    }
}
