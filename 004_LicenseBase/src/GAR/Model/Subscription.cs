/*
 * Models one subscription in the shape the service expects and converts it to and from XML and
 * JSON. A new instance is prefilled with a random id, resource, audiences, assignment and an
 * unlimited global license. Callers override the fields they need before serializing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace LicenseBase.GAR.Model
{
    /// <summary>
    /// With no XmlRoot, this type name becomes the root element, so a serialized subscription is an
    /// abonnement element.
    /// </summary>
    [XmlType("abonnement")]
    public class Subscription
    {
        public string idAbonnement { get; set; }
        public string commentaireAbonnement { get; set; }
        public string idDistributeurCom { get; set; }

        public string idRessource { get; set; }
        public string typeIdRessource { get; set; }
        public string libelleRessource { get; set; }
        public string debutValidite { get; set; }
        public string finValidite { get; set; }
        public string anneeFinValidite { get; set; }
        /// <summary>
        /// XmlElement on an array writes one uaiEtab element per entry with no wrapper; publicCible
        /// works the same way.
        /// </summary>
        [XmlElement("uaiEtab")]
        public string[] uaiEtab { get; set; }
        public string codeNatureUAI { get; set; }
        [XmlElement("categorieAffectation")]
        public string categorieAffectation { get; set; }
        public string typeAffectation { get; set; }
        public string nbLicenceEnseignant { get; set; }
        public string nbLicenceEleve { get; set; }
        public string nbLicenceProfDoc { get; set; }
        public string nbLicenceGlobale { get; set; }
        [XmlElement("publicCible")]
        public string[] publicCible { get; set; }
        public string nbAccedantSimultane { get; set; }


        public Subscription()
        {
            Guid id = Guid.NewGuid();
            idAbonnement = id.ToString();
            idDistributeurCom = "DISTRIBUTOR_ID_PLACEHOLDER";
            idRessource = "ark:/41727/mwsw.p";
            typeIdRessource = "ark";
            libelleRessource = "MindView Online";
            debutValidite = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss"); ;
            // The chained assignment sets debutValidite again, so both dates equal the current UTC
            // time to the second.
            finValidite = debutValidite = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss");
            // Null counts are omitted from XML and JSON, so by default only the global license
            // count is sent.
            nbLicenceEnseignant = nbLicenceEleve = nbLicenceProfDoc = null;
            nbLicenceGlobale = "ILLIMITE";

            publicCible = new []{ "ENSEIGNANT", "ELEVE", "DOCUMENTALISTE" };
            typeAffectation = "ETABL";
            categorieAffectation = "non transferable";
        }

        public static string GetAsXml(Subscription subscription,bool xmlForUpdate = false)
        {
            // Registering only the aa prefix stops the serializer adding xsi and xsd declarations;
            // Gar later strips the prefix to make it the default namespace.
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            ns.Add("aa", "http://www.atosworldline.com/wsabonnement/v1.0/");
            XmlSerializer serializer = new XmlSerializer(subscription.GetType());
            using (MemoryStream stream1 = new MemoryStream())
            using (StreamWriter writer = new StreamWriter(stream1, Encoding.UTF8))
            {
                serializer.Serialize(writer, subscription, ns);
                return Encoding.UTF8.GetString(stream1.ToArray());
            }
        }

        public static string GetAsJSON(Subscription subscription)
        {
            // Null properties are skipped, so unset optional fields do not appear.
            return JsonConvert.SerializeObject(
                subscription,
                Newtonsoft.Json.Formatting.Indented,
                new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                });
        }

        public static Subscription CreateFromXml(string xml)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(Subscription));
            // GetAsXml output begins with this BOM character; removing it lets that text be read
            // back here.
            var utf8Preamble = System.Text.Encoding.UTF8.GetString(System.Text.Encoding.UTF8.GetPreamble()); // "\uFEFF"
            if (xml.StartsWith(utf8Preamble, StringComparison.Ordinal))
                xml = xml.Remove(0, utf8Preamble.Length);
            using (StringReader stringReader = new StringReader(xml))
            {
                return (Subscription) serializer.Deserialize(stringReader);
            }
        }

        public static Subscription CreateFromJSON(string json)
        {
            // Json.NET calls the parameterless constructor first, so properties missing from the
            // JSON keep the constructor defaults.
            return JsonConvert.DeserializeObject<Subscription>(json);
        }


    }
}
