/*
 * Checks a site by posting an empty request to its /Maintenance/SelfTest address and treating a
 * body of exactly OK as success.
 */
using System;
using System.Net;
using System.IO;

namespace ALTALIXUpdater
{
    public class SelfTest
    {
        string Url;

        public string Error
        {
            private set;
            get;
        }

        public SelfTest(string url)
        {
            Url = url;
        }

        /// <summary>
        /// Up to five attempts: a WebException (timeout, refused connection or error status) waits
        /// 30 s and retries, so a full failure takes over 150 s before Error becomes Timeout. Any
        /// body other than OK ends at once, with that body in Error and no retry.
        /// </summary>
        public bool TestIt()
        {
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    // Trimming the slash keeps a base address that ends in / from producing a
                    // double slash.
                    string addr = Url.TrimEnd('/') + "/Maintenance/SelfTest";

                    HttpWebRequest webrequest = (HttpWebRequest)WebRequest.Create(addr);
                    webrequest.Timeout = 10000;
                    webrequest.UserAgent = "Updater";            
                    webrequest.Method = "POST";
                    webrequest.ContentLength = 0;

                    string txt = "";
                    HttpWebResponse httpresponse = (HttpWebResponse)webrequest.GetResponse();
                    using (Stream responseStream = httpresponse.GetResponseStream())
                    {
                        var sr = new StreamReader(responseStream);
                        txt = sr.ReadToEnd();
                        if (txt != "OK")
                        {
                            Error = txt;
                            return false;
                        }
                    }

                    return true;
                }
                catch (WebException ex)
                {
                    ex.Response?.Close(); // else it holds one of the two connections to the site
                    System.Threading.Thread.Sleep(30000);
                    continue;
                }
            }

            Error = "Timeout";
            return false;
        }
    }
}
