/*
 * Extension method that reads an XML node's identifier, preferring the "OId" attribute and falling
 * back to "id".
 */
using System;
using System.Xml;

namespace WorkServer.Db.Action
{
    public static class XmlNodeExtension
    {
        public static string GetId(this XmlNode elementnode)
        {
            var idnode = elementnode.Attributes.GetNamedItem("OId");
            if (idnode == null)
            {
                idnode = elementnode.Attributes.GetNamedItem("id");
            }
            // If neither attribute exists, idnode is still null here and reading Value throws.
            return idnode.Value;
        }
    }
}
