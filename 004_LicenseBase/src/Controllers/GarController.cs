/*
 * Exposes MVC actions that call a subscription service through a `Gar` client and return its
 * results as plain-text content. `NewGar` chooses the URL, certificate and credentials by whether
 * the server is production; a non-null "GarUrl" setting overrides the default URL in either
 * environment. `CreateAccount` goes through `GarAction`, while the other actions use a fresh
 * client from `NewGar`. Three of the actions catch `GarExeption`, treat its message as an XML
 * document, and return it converted to indented JSON.
 */
using LicenseBase.Db.Action;
using LicenseBase.GAR;
using LicenseBase.Resources.GAR;
using Newtonsoft.Json;
using OnlineBase.Models;
using ALTALIXBase;
using System;
using System.Web.Mvc;
using System.Xml;

namespace LicenseBase.Controllers
{
    public class GarController : Controller
    {
        /// <summary>
        /// A new client is built on every call and nothing is cached, so a changed "GarUrl" setting
        /// takes effect on the next request.
        /// </summary>
        public Gar NewGar()
        {
            // ------Production---------: https://abonnement.gar.education.fr/
            // ---------Debug------------: https://abonnement.partenaire.test-gar.education.fr/

            if (ALTALIXSettings.IsProductionServer())
            {
                return new Gar(OnlineBase.Settings.GetSetting("GarUrl") ?? "https://abonnement.gar.education.fr/",
                              Certificates.MW_Gar_Cert_Production, "YOUR_CERTIFICATE_PASSWORD", "YOUR_GAR_RESOURCE_ID");
            }
            else
            {
                return new Gar(OnlineBase.Settings.GetSetting("GarUrl") ?? "https://abonnement.partenaire.test-gar.education.fr/",
                                Certificates.MW_Gar_Cert_Debug, "YOUR_TEST_CERTIFICATE_PASSWORD", "YOUR_GAR_TEST_RESOURCE_ID");
            }
        }

        public ActionResult CreateAccount()
        {
            try
            {
                GarAction garAction = new GarAction();
                // The subscription runs from now in UTC for 365 * 2 = 730 days; when
                // `CreateAccount` returns false, the body is `GarAction`'s `ErrorMessage`.
                if (garAction.CreateAccount("0560051B", DateTime.UtcNow, DateTime.UtcNow + TimeSpan.FromDays(365 * 2)))
                {
                    return Content("ok");
                }
                else
                {
                    return Content(garAction.ErrorMessage);
                }
            }
            catch (GarExeption e)
            {
                // Assumes the exception message is a well-formed XML document, because `LoadXml`
                // throws on anything else.
                XmlDocument xmlDocument = new XmlDocument();
                // A null resolver keeps `LoadXml` from fetching external DTDs or entities named in
                // the message.
                xmlDocument.XmlResolver = null;
                xmlDocument.LoadXml(e.Message);
                // `SerializeXmlNode` turns elements into JSON properties and attributes into keys
                // prefixed with "@".
                string content = JsonConvert.SerializeXmlNode(xmlDocument, Newtonsoft.Json.Formatting.Indented);
                return Content(content);
            }
        }

        public ActionResult Schools()
        {
            // There is no catch here, so a `GarExeption` from `GetSchoolList` leaves the action.
            string content = JsonConvert.SerializeObject(NewGar().GetSchoolList(), Newtonsoft.Json.Formatting.Indented);
            return Content(content);
        }

        public ActionResult DeleteAccount(string id)
        {
            try
            {
                // The service's reply string is returned unchanged as the response body.
                string content = NewGar().DeleteSubscription(id);
                return Content(content);
            }
            catch (GarExeption e)
            {
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.XmlResolver = null;
                xmlDocument.LoadXml(e.Message);
                string content = JsonConvert.SerializeXmlNode(xmlDocument, Newtonsoft.Json.Formatting.Indented);
                return Content(content);
            }
        }

        public ActionResult ChangeExpiration()
        {
            try
            {
                // Uses local time (`DateTime.Now`), unlike the UTC start in `CreateAccount`, and
                // sets a 30-day window.
                string content = NewGar().UpdateSubscription("testabo55", DateTime.Now, DateTime.Now + TimeSpan.FromDays(30));
                return Content(content);
            }
            catch (GarExeption e)
            {
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.XmlResolver = null;
                xmlDocument.LoadXml(e.Message);
                string content = JsonConvert.SerializeXmlNode(xmlDocument, Newtonsoft.Json.Formatting.Indented);
                return Content(content);
            }
        }

        public ActionResult Accounts()
        {
            string content = NewGar().GetSubscription("testabo10");
            return Content(content);
        }

    }
}
