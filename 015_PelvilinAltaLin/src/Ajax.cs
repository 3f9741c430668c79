using System.Web;


using Microsoft.Owin;

namespace Pelvilin.AltaLin
{
    public class Ajax
    {
        public static bool IsAjaxRequest(HttpRequest request)
        {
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
            return request.Headers.Get("Origin") != null && request.Headers.Get("Host") != null && request.Headers.Get("Origin") != request.Headers.Get("Host");
        }

        public static bool IsCorsRequest(IOwinRequest request)
        {
            return false;
        }

        
    }
}
