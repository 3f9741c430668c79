namespace Pelvilin.AltaLin
{
  using System;
  using System.Collections.Concurrent;

  /// <summary>
  /// Defines methods for creating and authorizing single use links
  /// </summary>
  public abstract class SingleUseTokens
  {
    private static ConcurrentDictionary<string, DateTime> UsedTokens = new ConcurrentDictionary<string, DateTime>();

    /// <summary>
    /// Records a token as used; false when it was used before. Records of expired tokens are dropped.
    /// </summary>
    protected static bool MarkUsed(string tokenId, DateTime expireDate)
    {
      foreach (var used in UsedTokens)
      {
        DateTime removed;
        if (used.Value < DateTime.UtcNow)
          UsedTokens.TryRemove(used.Key, out removed);
      }

      return UsedTokens.TryAdd(tokenId, expireDate);
    }

    /// <summary>
    /// Creates a single use token. This should be different thafrom the one send back from the DLL
    /// </summary>
    /// <param name="userId">
    /// The user ID.
    /// </param>
    /// <param name="expireDate">
    /// The expire time.
    /// </param>
    /// <param name="appId">
    /// The app Id. Can be null or not used
    /// </param>
    /// <returns>
    /// The single use token without specific settings.
    /// </returns>
    public abstract string CreateSingleUseToken(string userId, DateTime expireDate, string appId = null);

    /// <summary>
    /// Check if this is a usable token or not. When authenticated the token needs to be invalidated \also.
    /// </summary>
    /// <param name="token">
    /// The token.
    /// </param>
    /// <param name="userId">
    /// The out userId.
    /// </param>
    /// <param name="appId">
    /// The app id that should be used.
    /// </param>
    /// <returns>
    /// If the SU token is authenticated
    /// </returns>
    public abstract bool AuthorizeSingleUseToken(string token, out string userId, out string appId);
  }
}
