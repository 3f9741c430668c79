/*
 * XML shape of a users list: a root users element holding one user element per JSONUser, starting
 * with an empty list.
 */
using OnlineBase.JSON;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace WorkServer.JSON
{
    [XmlRoot("users")]
    public class JSONCustomerUsers : IJSONBase
    {
        [XmlElement("user", Type = typeof(JSONUser))]
        public List<JSONUser> Users { get; set; }

        public JSONCustomerUsers()
        {
            Users = new List<JSONUser>();
        }
    }
}
