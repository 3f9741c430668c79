namespace Pelvilin.AltaLin
{
  using System.Linq;
  using System.Security.Claims;
  using System.Security.Principal;
  using System.Web;
  using System.Web.Mvc;
  using System.Web.Security;

  /// <summary>
  /// Windows Sign In filter attribute.
  /// </summary>
  public class WindowsSignInAttribute : AuthorizeAttribute
  {
    /// <summary>
    /// Gets or sets the additional status.
    /// </summary>
    /// <value>
    /// The additional status.
    /// </value>
    protected string AdditionalStatus
    {
      get
      {
        return HttpContext.Current == null ? null : HttpContext.Current.Items[AdditionalStatusKey] as string;
      }

      set
      {
        if (HttpContext.Current != null)
        {
          HttpContext.Current.Items[AdditionalStatusKey] = value;
        }
      }
    }

    /// <summary>
    /// Key of the additional status in the items of the current request.
    /// </summary>
    private const string AdditionalStatusKey = "WindowsSignInAttribute.AdditionalStatus";

    /// <summary>
    /// Authorize windows signin.
    /// </summary>
    /// <param name="httpContext">
    /// Http Context passed from base.
    /// </param>
    /// <returns>
    /// User login indication.
    /// </returns>
    protected override bool AuthorizeCore(HttpContextBase httpContext)
    {
      // With no user or identity, the request is refused before the filter tries any Windows
      // lookup.
      if (httpContext.User == null || httpContext.User.Identity == null)
      {
        return false;
      }

      // if windows user validate with database name
      if (httpContext.User as WindowsPrincipal != null)
      {
        // you do not need to be logged in.
      }
      else if (httpContext.User as ClaimsPrincipal != null)
      {
        // A claims principal that is already authenticated passes without another Windows sign-in.
        if (((ClaimsPrincipal)httpContext.User).Identity.IsAuthenticated)
        {
          return true;
        }
      }

      // An unauthenticated Windows principal is refused and the reason is saved for the 401
      // header.
      if (httpContext.User as WindowsPrincipal != null && !((WindowsPrincipal)httpContext.User).Identity.IsAuthenticated)
      {
        var claimId = ((WindowsPrincipal)httpContext.User).UserClaims.Where(c => c.Type == ClaimTypes.Name).FirstOrDefault();
        this.AdditionalStatus = "Windows user found '" + claimId + "', but not yet logged in to MB";

        return false;
      }

      // check if we are loggedin
      if (!this.IsWindowsLoginEnabled())
      {
        // Because of the previous check, a WindowsPrincipal reaching this point is authenticated.
        // Any other principal type makes this cast throw.
        var claimId = ((WindowsPrincipal)httpContext.User).UserClaims.Where(c => c.Type == ClaimTypes.Name).FirstOrDefault();
        this.AdditionalStatus = "Windows login not enabeled in MB. user='" + claimId + "'";
        return false;
      }

      // check for windows login user
      var claim = httpContext.Request.LogonUserIdentity.UserClaims.Where(c => c.Type == ClaimTypes.Name).FirstOrDefault();
      if (claim != null)
      {
        var userName = claim.Value;
        string login = "unknown";
        try
        {
          HttpContext.Current.Request.GetOwinContext();
        }
        catch 
        {
          // ignore
        }

        // Try to create or find user that matches Windows user.
        if (httpContext.User as WindowsPrincipal != null)
        {
          var claimName = ((WindowsPrincipal)httpContext.User).UserClaims.Where(c => c.Type == ClaimTypes.Name).FirstOrDefault();
          if (claimName != null)
          {
            login = claimName.Value;
          }
        }

        this.AdditionalStatus = "Trying to log in user '" + userName + "', windows user name = '" + login + "'";
        // A successful sign-in issues the cookie during this same request, so the user is signed
        // in right away.
        return Auth.SignInWindows(userName);
      }

      return false;
    }

    /// <summary>
    /// Handle the not yet authorized user
    /// </summary>
    /// <param name="filterContext">
    /// The filter context passed by the base.
    /// </param>
    protected override void HandleUnauthorizedRequest(AuthorizationContext filterContext)
    {
      // Enable the 401.2 response
      if (!this.IsWindowsLoginEnabled())
      {
        // When Windows login is disabled, no result is set here, so the request is neither
        // redirected nor given a 401.
        return;
      }

      if (filterContext.HttpContext.Request.Headers["X-Requested-With"] == null)
      {
        filterContext.HttpContext.Request.Headers.Add("X-Requested-With", "XMLHttpRequest");
      }

      // An empty result with status 401 goes back to the client with no redirect.
      filterContext.Result = new ContentResult();
      if (!string.IsNullOrEmpty(this.AdditionalStatus))
      {
        filterContext.HttpContext.Response.Headers.Add("AdditionalStatus", this.AdditionalStatus);
      }

      // AdditionalStatus is kept with the current request and is cleared here once it has been sent.
      this.AdditionalStatus = null;

      filterContext.HttpContext.Response.StatusCode = 401;
    }

    /// <summary>
    /// Determines whether windows login is enabled.
    /// </summary>
    /// <returns>
    /// The is windows login enabled.
    /// </returns>
    protected virtual bool IsWindowsLoginEnabled()
    {
      return true;
    }
  }
}
