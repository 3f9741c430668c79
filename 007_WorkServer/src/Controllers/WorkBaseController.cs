#region

using System;
using System.Linq;
using System.Net.Http.Headers;
using System.Text;
using System.Web;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using LicenseBase.Db;
using LicenseBase.Db.Model;
using Pelvilin.AltaLin;
using OnlineBase;
using OnlineBase.Db;
using OnlineBase.JSON;
using WorkServer.JSON;
using LicenseBase.Db.Action;

#endregion

namespace WorkServer.Controllers
{
	/// <summary>
	/// The base controller class for our work server
	/// </summary>
	public class WorkBaseController : Controller
	{
		
        
		#region Results and Authorization

		/// <summary>
		/// Convert an IJSONBase to a JSON/XML result
		/// </summary>
		/// <param name="json"></param>
		/// <param name="mimetype"></param>
		/// <returns></returns>
		protected ActionResult ReturnResult(IJSONBase json, string mimetype = "text/xml")
		{
			// JSON only when the client explicitly accepts "application/json"; every other request
			// gets XML with the given mime type.
			if (Request.AcceptTypes != null && Request.AcceptTypes.Contains("application/json"))
			{
                //JSON Preferred
                JavaScriptSerializer JSserializer = new JavaScriptSerializer();
                return Content(JSserializer.Serialize(json), "application/json");
            } 
            else  
            {
			    //Serialize the  object as XML:
                string xml = XmlWriter.CreateXmlFromObject(json);
                return Content(xml, mimetype);
            }
		}

		/// <summary>
		/// Autorize a request
		/// </summary>
		/// <returns></returns>
		protected bool Authorize()
		{

			// A request that is already authenticated skips the header check.
			if (User != null && User.Identity.IsAuthenticated)
			{
				return true;
			}

			// No login in path, try basic authentificaiton
			var auth = Request.Headers["Authorization"];
			if (auth != null)
			{
                //Login information is sent in HTTP-Header, read it in and create header
                //from it
                var authheader = AuthenticationHeaderValue.Parse(auth);
				
				// Only the Basic scheme is handled; any other scheme falls through to the 401
				// response.
				if (authheader.Scheme.ToLower() == "basic")
				{

					var usernamePassword = authheader.Parameter;

					//Base64Decoding of Username:Password
					var encoding = Encoding.GetEncoding("iso-8859-1");
					// Credentials are decoded as ISO-8859-1, so characters outside Latin-1 in a
					// user name or password will not round-trip.
					var credentials =
						encoding.GetString(Convert.FromBase64String(usernamePassword));

					//Check if we have Username and Password seperated by :
					var separatorIndex = credentials.IndexOf(':');
					// Split at the first colon only, so a password may itself contain colons, e.g.
					// "bob:a:b" gives user "bob" and password "a:b".
					if (separatorIndex >= 0)
					{
						var userName = credentials.Substring(0, separatorIndex);
						var password = credentials.Substring(separatorIndex + 1);

						// determine user agent
						var source = "Unknown";


						// validate password before
						DbUser user = UserLogin.GetUserAndValidatePassword(userName, password);

						// no user found? error return
						if (user != null)
						{

							// is it a mindview client?
							if ((Request.UserAgent != null) && Request.UserAgent.ToLower().Contains("mindview"))
							{
								// client request
								source = "MVDesktop";

								//  check for client access
								if (!new UserAction(user.Id).HasAccessToSW())
								{
									// Desktop clients need desktop access as well as a valid
									// password; this throws a 403 instead of returning false.
									throw new HttpException(403, "Not allowed");
								}
							}

							// sign in
							Auth.SignIn(userName, password, false, source);

							return true;
						}
					}
				}
			}

			// Some script jump in here -> no redirects
			if (!Request.Headers.AllKeys.Contains("X-Requested-With"))
			{
				// Marking the request as an XMLHttpRequest keeps forms authentication from
				// redirecting to a login page.
				Request.Headers.Add("X-Requested-With", "XMLHttpRequest");
			}

			// Return authentication request
			Response.Clear();
			// The status and header must be set after Clear so the client gets a plain 401 Basic
			// challenge.
			Response.SuppressFormsAuthenticationRedirect = true;
			Response.StatusCode = 401;
			Response.Status = "401 Unauthorized access";
			Response.Headers.Add("WWW-Authenticate", "Basic realm=\"Shared Workspace\"");

			return false;
		}

		#endregion
      
	}
}
