/*
 * Calls a subscription web service over HTTPS with a client certificate to create, update, delete
 * and query subscriptions and to download the school list. Each public call builds a fresh
 * GarWebClient. That client attaches the certificate to every request and remembers the last
 * request so its status can be read afterwards. Subscription bodies come from
 * Subscription.GetAsXml and are trimmed before sending. HTTP errors caught by the upload calls are
 * rethrown as GarExeption carrying the server's error body.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using LicenseBase.GAR.Model;
using OnlineBase;


namespace LicenseBase.GAR
{
    #region GarExeption
    /// <summary>
    /// Its message is the service's error response text rather than a local description.
    /// </summary>
    public class GarExeption : Exception
    {
        public GarExeption(string message)
            : base(message)
        {

        }
    }

    #endregion GarExeption

    public class Gar
    {
        public string Url { get; set; }

        private byte[] Certificate { get; set; }
        private string CertificatePassword { get; set; }
        private string Ark { get; set; }

        /// <summary>
        /// The ServicePointManager settings below are static, so constructing any Gar changes idle
        /// time and enabled protocols for every outgoing connection in the process.
        /// </summary>
        public Gar(string url, byte[] certificate, string certificatePassword,string ark)
        {
            Url = url;
            // A trailing slash lets GetUrl and the school-list path be appended directly; an empty
            // url fails here on the index lookup.
            if (Url[Url.Length - 1] != '/') Url += '/';
            Certificate = certificate;
            CertificatePassword = certificatePassword;
            Ark = ark;
            //To avoid this error: Unable to read data from the transport connection: The connection was closed. The server returned a KeepAlive.
            ServicePointManager.MaxServicePointIdleTime = 1000;
            //https://stackoverflow.com/questions/32827448/the-request-was-aborted-could-not-create-ssl-tls-secure-channel/32832397
            ServicePointManager.SecurityProtocol = ServicePointManager.SecurityProtocol | SecurityProtocolType.Tls12;
        }

        private GarWebClient CreateGarWebClient()
        {
            return new GarWebClient(Certificate, CertificatePassword);
        }

        /// <summary>
        /// For Url "base/" and id "42" this gives "base/MW_42", matching the idAbonnement placed in
        /// the body.
        /// </summary>
        protected string GetUrl(string customerId)
        {
            return Url + "MW_" + customerId;
        }

        public string CreateSubscription(string customerId, DateTime startDate, DateTime endDate,string schoolId)
        {
            // Properties not set here keep the Subscription constructor defaults, such as the
            // target audiences and unlimited license count; dates are formatted as given, with no
            // time zone.
            Subscription subscription = new Subscription()
            {
                idAbonnement = "MW_" + customerId,
                debutValidite = startDate.ToString("yyyy-MM-ddTHH:mm:ss"),
                finValidite = endDate.ToString("yyyy-MM-ddTHH:mm:ss"),
                uaiEtab =new List<string>{schoolId}.ToArray(),
                idRessource = Ark
            };
            //get string from Subscription
            string xml = Subscription.GetAsXml(subscription,false);
            // GetAsXml output begins with a BOM character and the declaration, and this exact
            // prefix is removed. Removing ":aa" turns the xmlns:aa declaration into a default
            // namespace covering the unprefixed elements.
            xml = xml.Replace("\uFEFF<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n", "");
            xml = xml.Replace(":aa", "");

            GarWebClient webClient = CreateGarWebClient();
            webClient.Headers.Add("Content-type", "application/xml");
            webClient.Headers.Add("Accept", "application/xml");

            try
            {
                Log.Info("CreateSubscription: Upload string to "+ GetUrl(customerId),null);
                webClient.UploadString(GetUrl(customerId), "PUT", xml);
            }
            catch (WebException except)
            {
                // The error response body becomes the exception message, so callers see the
                // service's own error text.
                using (StreamReader sr = new StreamReader(except.Response.GetResponseStream()))
                {
                    throw new GarExeption(sr.ReadToEnd());
                }
            }
            return subscription.idAbonnement + " created";
        }

        public string DeleteSubscription(string customerId)
        {
            GarWebClient garWebClient = CreateGarWebClient();

            try
            {
                Log.Info("DeleteSubscription: Upload string to " + GetUrl(customerId), null);
                garWebClient.UploadString(GetUrl(customerId), "DELETE", "");
            }
            catch (WebException except)
            {
                using (StreamReader sr = new StreamReader(except.Response.GetResponseStream()))
                {
                    throw new GarExeption(sr.ReadToEnd());
                }
            }
            // StatusCode reads the response of the request just made by this client; any success
            // code other than 204 No Content is reported as the string "Error" rather than an
            // exception.
            if (garWebClient.StatusCode() == System.Net.HttpStatusCode.NoContent) return customerId + " deleted";
            else return "Error";
        }

        public List<School> GetSchoolList()
        {
            GarWebClient garWebClient = CreateGarWebClient();
            byte[] response = garWebClient.DownloadData(Url+"etablissements/etablissements.xml");

            string responseStr = Encoding.UTF8.GetString(response);

            // Namespaces = false ignores default-namespace declarations so the unqualified names
            // in Schools match, and a null XmlResolver keeps external DTDs and entities from being
            // fetched.
            XmlSerializer ser = new XmlSerializer(typeof(Schools));
            using (var reader = new StringReader(responseStr))
            using (XmlReader xmlReader = new XmlTextReader(reader) { Namespaces = false, XmlResolver = null })
            {
                return ((Schools)ser.Deserialize(xmlReader)).Items;
            }
        }

        public string UpdateSubscription(string customerId, DateTime startDate, DateTime endDate)
        {
           // No uaiEtab is set, so the null array is left out of the XML and no school assignment
           // is sent.
           string xml = Subscription.GetAsXml(new Subscription()
            {
                idAbonnement = "MW_" + customerId,
                debutValidite = startDate.ToString("yyyy-MM-ddTHH:mm:ss"),
                finValidite = endDate.ToString("yyyy-MM-ddTHH:mm:ss"),
                idRessource = Ark
            },false);

            xml = xml.Replace("\uFEFF<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n", "");
            xml = xml.Replace(":aa", "");

            GarWebClient webClient = CreateGarWebClient();
            webClient.Headers.Add("Content-type", "application/xml");
            webClient.Headers.Add("Accept", "application/xml");
            string response = "empty";
            try
            {
                Log.Info("UpdateSubscription: Upload string to "+GetUrl(customerId), null);
                response = webClient.UploadString(GetUrl(customerId), "POST", xml);
            }
            catch (WebException except)
            {
                using (StreamReader sr = new StreamReader(except.Response.GetResponseStream()))
                {
                    throw new GarExeption(sr.ReadToEnd());
                }
            }
            return response;
        }

        public string GetSubscription(string customerId)
        {
            // Hand-built filter body selecting subscriptions whose publicCible is ELEVE; the blank
            // lines are only whitespace inside the filter element.
            string xml = "<?xml version=\"1.0\" encoding =\"UTF-8\" standalone =\"yes\"?>\r\n";
            xml += "<filtres xmlns=\"http://www.atosworldline.com/wsabonnement/v1.0/\">\r\n";
            xml += "<filtre>\r\n";
            xml += "<filtreNom>publicCible</filtreNom>\r\n";
            xml += "<filtreValeur>ELEVE</filtreValeur>\r\n";
            xml += "\r\n";
            xml += "\r\n";
            xml += "\r\n";
            xml += "\r\n";
            xml += "\r\n";
            xml += "\r\n";
            xml += "\r\n";
            xml += "\r\n";
            xml += "\r\n";
            xml += "\r\n";
            xml += "\r\n";
            xml += "\r\n";
            xml += "\r\n";
            xml += "\r\n";
            xml += "\r\n";
            xml += " </filtre>\r\n";
            xml += "</filtres>\r\n";

            GarWebClient webClient = CreateGarWebClient();
            webClient.Headers.Add("Content-type", "application/xml");
            webClient.Headers.Add("Accept", "application/xml");
            string response = "empty";
            try
            {
                response = webClient.UploadString(GetUrl("abonnements"), "POST", xml);
            }
            catch (WebException except)
            {
                using (StreamReader sr = new StreamReader(except.Response.GetResponseStream()))
                {
                    throw new GarExeption(sr.ReadToEnd());
                }
            }
            return response;
        }
    }

    #region GarWebClient
    /// <summary>
    /// A WebClient whose requests carry the client certificate and accept only server certificates
    /// without SSL policy errors.
    /// </summary>
    public class GarWebClient : WebClient
    {
        private byte[] Certificate { get; set; }
        private string CertificatePassword { get; set; }

        private HttpWebRequest myrequest;

        public GarWebClient(byte[] certificate, string certificatePassword)
            : base()
        {
            Certificate = certificate;
            CertificatePassword = certificatePassword;
        }

        /// <summary>
        /// Override the getWebRequest function in WebClinet Class to allow the Client Certificate
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        protected override WebRequest GetWebRequest(Uri address)
        {
            // WebClient calls this for each request, so myrequest holds the most recent request
            // made through this client.
            myrequest = (HttpWebRequest)base.GetWebRequest(address);

            myrequest.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(
                (sender, cert, chain, sslPolicyErrors) => sslPolicyErrors == System.Net.Security.SslPolicyErrors.None
            );
            var cerCollection = new X509Certificate2Collection();
            // The certificate bytes are imported again for every request. MachineKeySet with
            // PersistKeySet stores the private key in the machine key store and keeps it there
            // afterwards.
            cerCollection.Import(Certificate, CertificatePassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);            
            myrequest.ClientCertificates = cerCollection;
            
            return myrequest;
        }

        /// <summary>
        /// Get the status code of the previous call
        /// </summary>
        /// <returns></returns>
        public HttpStatusCode StatusCode()
        {
            HttpStatusCode result;
            // GetWebResponse on the already sent request returns its existing response, so the
            // last call's status is read without sending again.
            var response = GetWebResponse(myrequest) as HttpWebResponse;
            if (response != null)
            {
                result = response.StatusCode;
            }
            else
            {
                throw new InvalidOperationException(@"Unable to retrieve the status 
                       code, maybe you haven't made a request yet.");
            }
            return result;
        }
    }
    #endregion
}
