using System;
using System.Net;
using System.IO;

namespace ALTALIXUpdater
{
    /// <summary>
    /// Talks to the server's /Maintenance endpoints; the base URL is stored without trailing
    /// slashes.
    /// </summary>
    public class ServerTools
    {
        string swsurl;

        public ServerTools(string url)
        {
            swsurl = url.TrimEnd('/');
        }

        public DateTime GetServerStartTime()
        {
            Exception lastex = null;
            string txt = "";

            // Four attempts (i = 1..4), 2 s apart. Any exception, including a parse failure, is
            // retried, and the last one is rethrown.
            for (int i = 1; i < 5; i++)
            {
                try
                {
                    var url = swsurl + "/Maintenance/LastStartTime?" + DateTime.Now.Ticks; // Add "?Timestamp" to avoid cached response

                    HttpWebRequest webrequest = (HttpWebRequest)WebRequest.Create(url);
                    webrequest.UserAgent = "Updater";
                    webrequest.Method = "POST";
                    webrequest.ContentLength = 0;
                    webrequest.Timeout = 10000; // a request that reaches the site while it restarts may get no answer

                    HttpWebResponse httpresponse = (HttpWebResponse)webrequest.GetResponse();
                    using (Stream responseStream = httpresponse.GetResponseStream())
                    {
                        var sr = new StreamReader(responseStream);
                        txt = sr.ReadToEnd();
                    }

                    // The server must answer with a 24-hour time followed by day-month-year,
                    // parsed with the current culture.
                    return DateTime.ParseExact(txt, "HH:mm:ss dd-MM-yyyy", null);
                }
                catch (Exception ex)
                {
                    lastex = ex;
                    // An error answer (the site restarting) holds one of the two connections to the site until closed.
                    (ex as WebException)?.Response?.Close();
                    System.Threading.Thread.Sleep(2000);
                    continue;
                }
            }

            throw lastex;
        }

        public DateTime WaitForServerToStart(DateTime previousstart)
        {
            // Wait up to ~200sec for the new server to respond...
            for (int i = 1; i < 20; i++)
            {
                // If GetServerStartTime throws after its own four tries, that counts as not yet
                // started and the wait goes on.
                DateTime newstart;
                try { newstart = GetServerStartTime(); }
                catch (Exception) { newstart = previousstart; }
                // A start time later than the one read before the stop shows that a newly started
                // server process is answering.
                if (newstart > previousstart)
                {
                    return newstart;
                }

                System.Threading.Thread.Sleep(10000); // Wait 10s
            }

            throw new Exception("Timeout waiting for server to restart (200s)");           
        }

        /// <summary>
        /// The connection may drop as the server goes down, so success is not checked here.
        /// RestartServer confirms it through the start time.
        /// </summary>
        public void StopServer()
        {
            // Ignore exceptions, as we expect them here
            try
            {
                var url = swsurl + "/Maintenance/StopServer?"+DateTime.Now.Ticks;

                HttpWebRequest webrequest = (HttpWebRequest)WebRequest.Create(url);
                webrequest.UserAgent = "Updater";
                webrequest.Method = "POST";
                webrequest.ContentLength = 0;
                webrequest.Timeout = 10000; // the answer may never come when the site goes down first

                HttpWebResponse httpresponse = (HttpWebResponse)webrequest.GetResponse();
                using (Stream responseStream = httpresponse.GetResponseStream())
                {
                    var sr = new StreamReader(responseStream);
                    sr.ReadToEnd();
                }
            }
            catch (WebException ex) { ex.Response?.Close(); }
            catch (Exception) { }
        }

        public void RestartServer()
        {
            // Must be read before stopping, or there is nothing to compare the new start time
            // against.
            var previousstart = GetServerStartTime();
            StopServer();
            WaitForServerToStart(previousstart);
        }
    }
}
