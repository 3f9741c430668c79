// Stand-in for the Microsoft.AspNet.Cors package (System.Web.Cors.dll), written for this project: the
// CORS policy that Microsoft.Owin.Cors applies.
namespace System.Web.Cors
{
    public class CorsPolicy
    {
        public bool AllowAnyHeader { get; set; }
        public bool AllowAnyMethod { get; set; }
        public bool AllowAnyOrigin { get; set; }
        // Allow cookies/credentials: the allowed origin is then the request's own, never "*".
        public bool SupportsCredentials { get; set; }
        // Seconds a browser may cache a preflight answer.
        public long? PreflightMaxAge { get; set; }
    }
}
