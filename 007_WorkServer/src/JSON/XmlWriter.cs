/*
 * Serializes any object to an XML string with XmlSerializer, using the object's runtime type. The
 * StringWriter subclass reports UTF-8, so the XML declaration says utf-8 instead of the default
 * utf-16.
 */
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace WorkServer.JSON
{
    public class XmlWriter
    {
        public class Utf8StringWriter : StringWriter
        {
            public override Encoding Encoding
            {
                get
                {
                    return Encoding.UTF8;
                }
            }
        }

        public static string CreateXmlFromObject(object obj)
        {
            var xmlSerializer = new XmlSerializer(obj.GetType());
            using (var textWriter = new Utf8StringWriter())
            {
                xmlSerializer.Serialize(textWriter, obj);
                return textWriter.GetStringBuilder().ToString();
            }
        }
    }
}
