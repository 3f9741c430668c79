using Pelvilin.AltaLin.Model;
using System;
using System.Linq;

using Pelvilin.AltaLin;

namespace Pelvilin.AltaLin
{
    /// <summary>
    /// This class offers an abstraction for the auth system to persist and retreive RefreshTokens.
    /// </summary>
    public abstract class RefreshTokens
    {
        /// <summary>
        /// Gets a refresh token based on a Token Id or null for no result
        /// </summary>
        /// <param name="tokenId"></param>
        /// <returns></returns>
        public abstract RefreshToken GetRefreshToken(string tokenId);

        /// <summary>
        /// Deletes a refresh token based on its Id. If it does not exist return void break silently
        /// </summary>
        /// <param name="tokenId"></param>
        public abstract void DeleteRefreshToken(string tokenId);

        /// <summary>
        /// Adds a refresh token to the collection or storage system. If it already exists update.
        /// </summary>
        /// <param name="token"></param>
        public abstract void AddRefreshToken(RefreshToken token);

        /// <summary>
        /// Returns the updated refreshtoken or null if it does not exist/or does not have a different content
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        public abstract RefreshToken UpdateRefreshToken(RefreshToken token);

        /// <summary>
        /// Zero, the default, falls back to AuthHolder.NonPersistentLifeTime, which is 7 days by
        /// default. Any positive value overrides it.
        /// </summary>
        protected virtual TimeSpan NonPersistentLifeTime { get; set; }


        protected object _lockObject = new object();

        public RefreshTokens()
        {
            NonPersistentLifeTime = TimeSpan.FromSeconds(0);
        }

        public RefreshToken CreateRefreshToken(string UserId, Application app, bool rememberMe)
        {

            // Expiry counts from now. Persistent tokens use the application's PersistantLifeTime,
            // or PersistantExpireTimeSpan when there is no application.
            DateTime expire = DateTime.UtcNow;

            if (rememberMe)
            {
                expire += app != null ? app.PersistantLifeTime : AuthHolder.Instance.PersistantExpireTimeSpan;
            }
            else
            {     
                expire += NonPersistentLifeTime.TotalSeconds > 0 ? NonPersistentLifeTime : AuthHolder.Instance.NonPersistentLifeTime;
            }
            

            // The lock covers only building and storing. Each id is a new GUID.
            lock (_lockObject)
            {
                RefreshToken refreshToken = new RefreshToken()
                {
                    Id = Guid.NewGuid().ToString(),
                    AppId = app != null ? app.Id : null,
                    Subject = app != null ? app.Name : null,
                    IssuedUtc = DateTime.UtcNow,
                    ExpiresUtc = expire,
                    UserId = UserId
                };

                this.AddRefreshToken(refreshToken);
                return refreshToken;
            }
        }

        public RefreshToken UpdateAndGetRefreshToken(string refreshTokenId, bool rememberMe)
        {
            // Unlike GetRefreshTokenAndDelete, this path takes no lock.
            RefreshToken refreshToken = GetRefreshToken(refreshTokenId);
            if (refreshToken == null)
            {
                return null;
            }

            refreshToken.IssuedUtc = DateTime.UtcNow;
            // The non-persistent expiry is set first, and rememberMe then overwrites it.
            refreshToken.ExpiresUtc = DateTime.UtcNow + (this.NonPersistentLifeTime.TotalSeconds > 0 ? this.NonPersistentLifeTime : AuthHolder.Instance.NonPersistentLifeTime);

            if (rememberMe)
            {
                if (AuthHolder.Instance.Applications != null)
                {
                    

                    var app = AuthHolder.Instance.Applications.GetApplication(refreshToken.AppId);
                    if (app == null)
                        return null;

                    // This path uses RefreshTokenLifeTimeMinutes, not PersistantLifeTime. For
                    // example, 1440 gives one day from now. An unknown application returns null,
                    // which ValidateIdentity treats as invalid.
                    refreshToken.ExpiresUtc = DateTime.UtcNow.AddMinutes((double)app.RefreshTokenLifeTimeMinutes);
                }
                else 
                {

                    refreshToken.ExpiresUtc = DateTime.UtcNow + AuthHolder.Instance.PersistantExpireTimeSpan;

                }
            }

            // Returns whatever UpdateRefreshToken returns, which by its contract is null when the
            // token is missing or unchanged.
            return UpdateRefreshToken(refreshToken);
        }


        /// <summary>
        /// Atomic method that gets and deletes the refresh token Id.
        /// Protects from a dictionary update error. And returns it in an atomic form
        /// </summary>
        /// <param name="tokenId"></param>
        /// <returns>Returns a refreshtoken or null if it does not exist or is expired.</returns>
        public RefreshToken GetRefreshTokenAndDelete(string tokenId)
        {
            // Get and delete share one lock, so concurrent callers of this method cannot both
            // receive the same token.
            lock (_lockObject)
            {
                if (tokenId == null)
                    return null;

     

                RefreshToken token = GetRefreshToken(tokenId);

                if (token == null)
                    return null;

                // The token is deleted even when expired, so an expired token disappears on first
                // use.
                this.DeleteRefreshToken(token.Id);

                if (token.ExpiresUtc < DateTime.UtcNow)
                    return null;


                return token;
            }

        }
    }
}
