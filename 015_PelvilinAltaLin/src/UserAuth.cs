namespace Pelvilin.AltaLin
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Security.Claims;
  using System.Web;

  using Pelvilin.AltaLin.AppOverrides;
  using Pelvilin.AltaLin.Model;

  using Microsoft.AspNet.Identity;
  using Microsoft.Owin.Security;

  /// <summary>
  /// The user Auth. Sets and checks identities used by MBAuth.
  /// </summary>
  public abstract class UserAuth
  {
    #region Public Methods and Operators

    /// <summary>
    /// The authorize user.
    /// </summary>
    /// <param name="username">
    /// The username.
    /// </param>
    /// <param name="password">
    /// The password.
    /// </param>
    /// <param name="appId">
    /// The app id.
    /// </param>
    /// <param name="id">
    /// The out Id.
    /// </param>
    /// <param name="authtype">
    /// The authentication  type.
    /// </param>
    /// <returns>
    /// If the user was authorized or not.
    /// </returns>
    public abstract bool AuthorizeUser(string username, string password, string appId, out string id, IAuthType authtype);

    /// <summary>
    /// Makes sure that a user id is still valid when the app refreshes their session. \nIf the user is no longer valid a false should be returned.
    /// </summary>
    /// <param name="userId">
    /// The user id.
    /// </param>
    /// <returns>
    /// If the user Id is valid or not
    /// </returns>
    public abstract bool UserStillValid(string userId);

    /// <summary>
    /// Updates identity. The ticket is in case you need to add extra claims or properties.
    /// </summary>
    /// <param name="ticketWrapper">
    /// The ticket wrapper.
    /// </param>
    public abstract void UpdateExistingIdentity(TicketWrapper ticketWrapper);

    /// <summary>
    /// Bans a refresh token id and just takes the monitorExpire and sets it in the database. The RefreshTokenId should be unique.
    /// </summary>
    /// <param name="refreshTokenId">
    /// The refresh token id.
    /// </param>
    /// <param name="montitorExpire">
    /// The monitor expire.
    /// </param>
    public abstract void BanTokenId(string refreshTokenId, DateTime montitorExpire);

    /// <summary>
    /// Determines if a refresh token id is band.
    /// </summary>
    /// <param name="refreshTokenId">
    /// The refresh token id.
    /// </param>
    /// <returns>
    /// The is token Id valid.
    /// </returns>
    public abstract bool TokenIdIsValid(string refreshTokenId);

    /// <summary>
    /// The sign in.
    /// </summary>
    /// <param name="userId">
    /// The user id.
    /// </param>
    /// <param name="rememberMe">
    /// The remember me.
    /// </param>
    /// <param name="appId">
    /// The app id.
    /// </param>
    /// <returns>
    /// The <see cref="bool"/>.
    /// </returns>
    public bool SignIn(string userId, bool rememberMe, string appId = null)
    {
      Application app = null;
      // Application checks apply only when an application list is configured; with no list, any
      // appId is accepted and app stays null.
      if (AuthHolder.Instance.Applications != null)
      {
        // try to get app
        app = AuthHolder.Instance.Applications.GetApplication(appId);
        // An unknown or inactive application stops sign-in before any identity or token is
        // created.
        if (app == null || !app.Active)
        {
          return false;
        }
      }

      var ticketWrapper = this.CreateTicketWrapper(userId);
      ticketWrapper.AppId = appId;

      // The subclass fills the identity before the refresh token and cookie claims are added, so
      // anything it adds goes into the cookie.
      this.UpdateNewIdentity(ticketWrapper);

      var authManager = HttpContext.Current.Request.GetOwinContext().Authentication;

      // refresh token
      var refreshToken = AuthHolder.Instance.RefreshTokens.CreateRefreshToken(userId, app, rememberMe);
      // A null refresh token aborts sign-in, so no cookie is issued without a token to back it.
      if (refreshToken == null)
      {
        return false;
      }

      ticketWrapper.ExposedProperties.IssuedUtc = DateTime.UtcNow;
      // The cookie ticket lasts as long as the refresh token, not as long as the cookie refresh
      // interval.
      ticketWrapper.ExposedProperties.ExpiresUtc = refreshToken.ExpiresUtc;
      ticketWrapper.ExposedProperties.IsPersistent = rememberMe;

      // The refresh token id goes into the identity so later requests can check the token against
      // its ban list.
      ticketWrapper.Identity.SetRefreshTokenId(refreshToken.Id);

      var ticket = new AuthenticationTicket(ticketWrapper.Identity, ticketWrapper.ExposedProperties);

      var principal = new ClaimsPrincipal(ticketWrapper.Identity);

      // set issued and expire times in the claim.  used to recreate cookie when it expires.
      ticketWrapper.Identity.AddClaim(new Claim("cookieIssued", DateTime.UtcNow.Ticks.ToString()));
      // cookieExpire is the current time plus CookieRefreshTime in ticks. For example, a 20-minute
      // refresh time adds 12,000,000,000 ticks.
      ticketWrapper.Identity.AddClaim(new Claim("cookieExpire", (DateTime.UtcNow + AuthHolder.Instance.CookieRefreshTime).Ticks.ToString()));

      // signin
      authManager.SignIn(ticketWrapper.ExposedProperties, ticketWrapper.Identity);

      // set principal for CurrentUser
      HttpContext.Current.User = principal;

      return true;
    }

    /// <summary>
    /// The create principal.
    /// </summary>
    /// <param name="userId">
    /// The user id.
    /// </param>
    /// <param name="appId">
    /// The app id.
    /// </param>
    /// <returns>
    /// The <see cref="ClaimsPrincipal"/>.
    /// </returns>
    public ClaimsPrincipal CreatePrincipal(string userId, string appId = null)
    {
      // This builds the same claims as SignIn but issues no refresh token or cookie and does not
      // set HttpContext.Current.User.
      var ticketWrapper = this.CreateTicketWrapper(userId);
      ticketWrapper.AppId = appId;

      this.UpdateNewIdentity(ticketWrapper);

      var ticket = new AuthenticationTicket(ticketWrapper.Identity, ticketWrapper.ExposedProperties);

      return new ClaimsPrincipal(ticketWrapper.Identity);
    }

    /// <summary>
    /// Update new identities.
    /// </summary>
    /// <param name="ticketWrapper">
    /// The ticket wrapper.
    /// </param>
    protected abstract void UpdateNewIdentity(TicketWrapper ticketWrapper);

    #endregion

    #region Methods

    /// <summary>
    /// Creates the ticket wrapper.
    /// </summary>
    /// <param name="userId">The user id.</param>
    /// <returns>
    /// The ticket
    /// </returns>
    private TicketWrapper CreateTicketWrapper(string userId)
    {
      var identity = this.CreateIdentity();
      var properties = new AuthenticationProperties { IsPersistent = false };

      // UserId is set through the property setter, so the identity starts with exactly one
      // nameidentifier claim.
      return new TicketWrapper(identity, properties) { UserId = userId };
    }

    /// <summary>
    /// Sign in windows user.
    /// </summary>
    /// <param name="windowsUserName">User name. If null or empty then not used.</param>
    /// <param name="appId">The application ID.</param>
    /// <returns>If the user is authorized or not.</returns>
    public bool SignInWindows(string windowsUserName, string appId = null)
    {
      string id;

      // By default AuthorizeWindowsUser returns false, so Windows sign-in fails unless a subclass
      // overrides it.
      if (!this.AuthorizeWindowsUser(windowsUserName, out id))
      {
        return false;
      }

      return this.SignIn(id, false, appId);
    }

    /// <summary>
    /// Log the user in with a username and password.
    /// </summary>
    /// <param name="username">Username.</param>
    /// <param name="password">Password.</param>
    /// <param name="rememberMe">Create cookies for login.</param>
    /// <param name="appId">The application ID.</param>
    /// <param name="authtype">The authentication  type.</param>
    /// <returns>
    /// If login was successful.
    /// </returns>
    public bool SignIn(string username, string password, bool rememberMe, string appId, IAuthType authtype = null)
    {
      string id;

      // Handle multiple failed login retry
      if (AuthHolder.Instance.FailedLoginAttemptshHandler != null)
      {
        // The lockout check runs before the password is tested, so a locked-out user gets
        // LoginRetryException even with the right password.
        int nextRetrySeconds = AuthHolder.Instance.FailedLoginAttemptshHandler.GetNextRetrySeconds(username);
        if (nextRetrySeconds > 0)
        {
          throw new LoginRetryException(nextRetrySeconds);
        }
      }

      if (!this.AuthorizeUser(username, password, appId, out id, authtype))
      {
        // Handle multiple failed login
        if (AuthHolder.Instance.FailedLoginAttemptshHandler != null)
        {
          // The failure is recorded first, then the delay is read again, so the attempt that
          // reaches the limit throws immediately instead of returning false.
          AuthHolder.Instance.FailedLoginAttemptshHandler.RegisterFailedLoginAttempt(username);

          // Check if next retry
          int nextRetrySeconds = AuthHolder.Instance.FailedLoginAttemptshHandler.GetNextRetrySeconds(username);
          if (nextRetrySeconds > 0)
          {
            throw new LoginRetryException(nextRetrySeconds);
          }
        }

        return false;
      }

      // store login here
      bool result = this.SignIn(id, rememberMe, appId);

      // Failed attempts are cleared only when the whole sign-in succeeds; a valid password on an
      // inactive app keeps the failures counted.
      if (result && AuthHolder.Instance.FailedLoginAttemptshHandler != null)
      {
        AuthHolder.Instance.FailedLoginAttemptshHandler.UnRegisterFailedLoginAttempt(username);
      }

      return result;
    }

    /// <summary>
    /// Sign in a single use token.
    /// </summary>
    /// <param name="token">The actual token string.</param>
    /// <param name="appId">The Application id.</param>
    /// <returns>Wether the login was successful.</returns>
    public bool SignInSingleUseToken(string token, string appId = null)
    {
      if (AuthHolder.Instance.SingleUseTokens == null)
      {
        return false;
      }

      string id;

      // The appId argument is overwritten by the app id stored with the token, so the caller's
      // value is never used.
      if (!AuthHolder.Instance.SingleUseTokens.AuthorizeSingleUseToken(token, out id, out appId))
      {
        return false;
      }

      return this.SignIn(id, false, appId);
    }

    /// <summary>
    ///  Creates the identity.
    /// </summary>
    /// <param name="authenticationType">
    /// Authentication Type.
    /// </param>
    /// <returns>
    /// The Identity.
    /// </returns>
    protected ClaimsIdentity CreateIdentity(string authenticationType = DefaultAuthenticationTypes.ApplicationCookie)
    {
      // The name and role claim types are set explicitly so Identity.Name and IsInRole read the
      // standard WS claim URIs.
      return new ClaimsIdentity(
        new List<Claim>(),
        authenticationType,
        "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name",
        "http://schemas.microsoft.com/ws/2008/06/identity/claims/role");
    }

    /// <summary>
    /// Authorize a single use token.
    /// </summary>
    /// <param name="token">What token is given to the auth dll.</param>
    /// <param name="id">The out id.</param>
    /// <returns>If the SU token is authenticated.</returns>
    protected virtual bool AuthorizeSingleUseToken(string token, out string id)
    {
      id = null;
      return false;
    }

    /// <summary>
    /// Create a single use token.
    /// </summary>
    /// <param name="userId">What user is will be sued.</param>
    /// <param name="expireDate">When the token expires.</param>
    /// <returns>The created token.</returns>
    protected virtual string CreateSingleUseToken(string userId, DateTime expireDate)
    {
      return null;
    }

    /// <summary>
    /// If the application supports windows authentication this should be overiden. windowsUser name is passed from IIS.
    /// </summary>
    /// <param name="windowsUsername">User name passed from IIS.</param>
    /// <param name="id">Out id.</param>
    /// <returns>Indicates if a user name exists in the user collection.</returns>
    protected virtual bool AuthorizeWindowsUser(string windowsUsername, out string id)
    {
      id = null;
      return false;
    }

    #endregion
  }
}
