/*
 * Same users/user XML shape as the customer list, but each entry is a JSONUserAccess that also
 * carries an access value.
 */
using OnlineBase.JSON;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;


namespace WorkServer.JSON
{
    [XmlRoot("users")]
    public class JSONDocumentUsers : IJSONBase
    {
        [XmlElement("user", Type = typeof(JSONUserAccess))]
        public List<JSONUserAccess> Users { get; set; }

        public JSONDocumentUsers() 
        {
            Users = new List<JSONUserAccess>();
        }
    }
}
