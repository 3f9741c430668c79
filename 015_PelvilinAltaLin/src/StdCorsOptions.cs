/*
 * Builds OWIN CORS options whose resolver returns a new policy for each request, allowing any
 * origin, header and method, without credentials, and letting browsers cache preflight results for
 * 3600 seconds.
 */
using Microsoft.Owin.Cors;
using Microsoft.Owin.Security;
using System.Threading.Tasks;
using System.Web;
using System.Web.Cors;

using Pelvilin.AltaLin;

namespace Pelvilin.AltaLin
{
    public class StdCorsOptions
    {
        public static CorsOptions Get()
        {
         

            return new CorsOptions
            {
                PolicyProvider = new CorsPolicyProvider
                {
                    PolicyResolver = context => Task.FromResult(new CorsPolicy
                        {
                            AllowAnyHeader = true,
                            AllowAnyMethod = true,
                            AllowAnyOrigin = true,
                            SupportsCredentials = false,
                            PreflightMaxAge = 3600,
                        
                        }),
                }
            };
        }
    }
}
