/*
 * Persists refresh tokens through DapperExtensions on the current license database connection. Get
 * looks a token up by id, and Delete loads it first so that a missing id does nothing. Add and
 * Update write the object as given, and Update returns the same instance.
 */
using System.Web;
using DapperExtensions;
using Pelvilin.AltaLin;
using Pelvilin.AltaLin.Model;
using LicenseBase.Db;

namespace SharedWorkspace.Auth
{
    public class SWRefreshTokens : Pelvilin.AltaLin.RefreshTokens
    {
        public override void AddRefreshToken(RefreshToken token)
        {
            LicenseContext.Current.Connection.Insert(token);
        }


        public override void DeleteRefreshToken(string tokenId)
        {
            // The token is looked up first because DapperExtensions deletes by entity. An unknown
            // id leaves the table untouched and raises no error.
            var refreshToken = GetRefreshToken(tokenId);

            if (refreshToken != null)
            {
                LicenseContext.Current.Connection.Delete(refreshToken);
            }
        }


        public override RefreshToken GetRefreshToken(string tokenId)
        {
            // This is a primary-key lookup on the RefreshToken mapping. It returns null when no
            // row matches.
            return LicenseContext.Current.Connection.Get<RefreshToken>(tokenId);
        }


        public override RefreshToken UpdateRefreshToken(RefreshToken token)
        {
            LicenseContext.Current.Connection.Update(token);
            return token;
        }
    }
}
