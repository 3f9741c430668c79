using System;
using System.Text;
using System.Xml;

namespace ALTALIXUpdater
{
    /// <summary>
    /// Reads and changes the connection strings and app settings of a site's web.config. Changes
    /// reach the file only through Save, and ASP.NET restarts the site when the file changes.
    /// </summary>
    public class WebConfig
    {
        string path;
        XmlDocument doc = new XmlDocument { PreserveWhitespace = true };

        public WebConfig(string path)
        {
            this.path = path;
            doc.Load(path);
        }

        /// <summary>
        /// Returns null when the connection string is not there.
        /// </summary>
        public string GetDBConnectionString(string name)
        {
            var node = (XmlElement)doc.SelectSingleNode("/configuration/connectionStrings/add[@name='" + name + "']");
            return node == null ? null : node.GetAttribute("connectionString");
        }

        public void SetDBConnectionString(string name, string connectionstring)
        {
            SetEntry("connectionStrings", "name", name, "connectionString", connectionstring);
        }

        /// <summary>
        /// A null value removes the setting.
        /// </summary>
        public void SetAppSetting(string key, string value)
        {
            SetEntry("appSettings", "key", key, "value", value);
        }

        void SetEntry(string section, string keyattribute, string key, string valueattribute, string value)
        {
            var parent = doc.SelectSingleNode("/configuration/" + section) ?? doc.DocumentElement.AppendChild(doc.CreateElement(section));
            var node = (XmlElement)parent.SelectSingleNode("add[@" + keyattribute + "='" + key + "']");
            if (value == null)
            {
                if (node != null)
                    parent.RemoveChild(node);
                return;
            }
            if (node == null)
            {
                node = doc.CreateElement("add");
                node.SetAttribute(keyattribute, key);
                parent.AppendChild(node);
            }
            node.SetAttribute(valueattribute, value);
        }

        /// <summary>
        /// Writes UTF-8 without a byte order mark, so that an unchanged file keeps its bytes.
        /// </summary>
        public void Save()
        {
            using (var writer = new XmlTextWriter(path, new UTF8Encoding(false)))
                doc.Save(writer);
        }
    }
}
