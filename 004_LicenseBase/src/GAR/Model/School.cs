/*
 * XmlSerializer models for the school list. Schools maps the listEtablissement root with its
 * repeated etablissement elements, and School maps one entry by element name. The GetAsXml helpers
 * turn a school or a list back into UTF-8 XML text.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace LicenseBase.GAR.Model
{
    [XmlRoot("listEtablissement")]
    public class Schools
    {
        /// <summary>
        /// XmlElement without a wrapper makes each etablissement child a list item directly under
        /// the root.
        /// </summary>
        [XmlElement("etablissement")] public List<School> Items { get; set; }
    }

    public class School
    {
        public string uai { get; set; }
        public string nature_uai { get; set; }
        public string nature_uai_libe { get; set; }
        public string type_uai { get; set; }
        public string type_uai_libe { get; set; }
        public string commune { get; set; }
        public string commune_libe { get; set; }
        public string academie { get; set; }
        public string academie_libe { get; set; }
        public string departement_insee_3 { get; set; }
        public string departement_insee_3_libe { get; set; }
        public string appellation_officielle { get; set; }
        public string patronyme_uai { get; set; }
        public string code_postal_uai { get; set; }
        public string localite_acheminement_uai { get; set; }


        /// <summary>
        /// XmlSerializer runs this constructor before reading elements, so any field missing from a
        /// downloaded entry keeps these preset values instead of null.
        /// </summary>
        public School()
        {
            uai = "0010428K";
            nature_uai = "151";
            nature_uai_libe = "Ecole élémentaire";
            type_uai = "1ORD";
            type_uai_libe = "Ecoles du premier degré ordinaires";
            commune = "1083";
            commune_libe = "Chaneins";
            academie = "10";
            academie_libe = "Lyon";
            departement_insee_3  = "01";
            departement_insee_3_libe = "Ain";
            appellation_officielle = "Ecole primaire";
            // A null patronyme_uai is left out when serializing.
            patronyme_uai = null;
            code_postal_uai= "01110";
            localite_acheminement_uai = "CHANEINS";
        }

        public static string GetAsXml(School school)
        {
            // StreamWriter with Encoding.UTF8 writes a byte-order mark and GetString keeps it, so
            // the returned text starts with a BOM character before the declaration.
            XmlSerializer serializer = new XmlSerializer(school.GetType());
            using (MemoryStream stream1 = new MemoryStream())
            using (StreamWriter writer = new StreamWriter(stream1, Encoding.UTF8))
            {
                serializer.Serialize(writer, school);
                return Encoding.UTF8.GetString(stream1.ToArray());
            }
        }

        public static string GetAsXml(List<School> schools)
        {
            // The list is wrapped in Schools so it serializes as listEtablissement with etablissement
            // items, as Schools expects.
            XmlSerializer serializer = new XmlSerializer(typeof(Schools),new XmlRootAttribute("listEtablissement"));
            using (MemoryStream stream1 = new MemoryStream())
            using (StreamWriter writer = new StreamWriter(stream1, Encoding.UTF8))
            {
                serializer.Serialize(writer, new Schools { Items = schools });
                return Encoding.UTF8.GetString(stream1.ToArray());
            }
        }
    }

    public class listEtablissement1
    {
        public List<Subscription> listEtablissement { get; set; }
    }
}
