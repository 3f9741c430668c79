using System.IO;
using System.Web;
using System.Web.Mvc;
using LicenseBase.Db.Action;
using OnlineBase;

namespace SharedWorkspace.Controllers
{
    /// <summary>
    /// Writes the raw request body to the server log when code matches the stored value; any other
    /// code gets "Fail" and nothing is logged.
    /// </summary>
    public class LogController : Controller
    {
        // this password is also saved in serverlogger on closed
        string password = "LOG_PASSWORD_PLACEHOLDER";

        // This controller is used to log from the client TS application
        //
        // Debug logging entries
        // GET: /Log/Debug
        public string Debug(string code)
        {
            if (code != password) return "Fail";
            var stream = Request.InputStream;
            // Rewinds the body because earlier request processing may already have read the stream
            // to its end.
            stream.Seek(0, SeekOrigin.Begin);

            OnlineBase.Log.Debug(new StreamReader(stream).ReadToEnd());
            return "Ok";
        }

        //
        // Error logging entries
        // GET: /Log/Error
        public string Error(string code)
        {
            if (code != password) return "Fail";
            var stream = Request.InputStream;
            stream.Seek(0, SeekOrigin.Begin);

            OnlineBase.Log.Error(new StreamReader(stream).ReadToEnd());
            return "Ok";
        }

        //
        // Information logging entries
        // GET: /Log/Info
        public string Info(string code)
        {
            if (code != password) return "Fail";
            var stream = Request.InputStream;
            stream.Seek(0, SeekOrigin.Begin);

            OnlineBase.Log.Info(new StreamReader(stream).ReadToEnd());
            return "Ok";
        }
    }
}
