/*
 * Adds an integer access attribute to the user element of JSONUser.
 */
using System.Xml.Serialization;

namespace WorkServer.JSON
{
    [XmlRoot("user")]
    public class JSONUserAccess : JSONUser
    {
        [XmlAttribute("access")]
        public int Access 
        {
            get;
            set;
        }
    }
}
