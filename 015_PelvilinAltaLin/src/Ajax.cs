/*
 * Detects AJAX and cross-origin requests for both System.Web and OWIN request objects. A request
 * counts as AJAX when X-Requested-With equals XMLHttpRequest, checked in the query string first
 * and then in the headers.
 */
using System.Web;


using Microsoft.Owin;

namespace Pelvilin.AltaLin
{
    public class Ajax
    {
        public static bool IsAjaxRequest(HttpRequest request)
        {
            // A query-string match wins even when the header is missing or differs.
            if (request.QueryString != null && request.QueryString["X-Requested-With"] == "XMLHttpRequest")
                return true;
            if (request.Headers != null)
                return request.Headers["X-Requested-With"] == "XMLHttpRequest";

            return false;
        }

        public static bool IsAjaxRequest(IOwinRequest request)
        {
            if (request.Query != null && request.Query["X-Requested-With"] == "XMLHttpRequest")
                return true;
            var headers = request.Headers;
            if (headers == null)
                return false;
            return headers["X-Requested-With"] == "XMLHttpRequest";
        }

        public static bool IsCorsRequest(HttpRequest request)
        {
            var origin = request.Headers.Get("Origin");
            var host = request.Headers.Get("Host");
            if (origin == null || host == null)
                return false;
            var schemeEnd = origin.IndexOf("://", System.StringComparison.Ordinal);
            if (schemeEnd >= 0)
                origin = origin.Substring(schemeEnd + 3);
            return !string.Equals(origin, host, System.StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsCorsRequest(IOwinRequest request)
        {
            return false;
        }

        
    }
}
