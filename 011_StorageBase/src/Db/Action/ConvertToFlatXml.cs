/*
 * Rewrites a nested MindView XML document into a flat form, with elements moved up under an
 * MWDocument3 root, given an OId if missing, and linked to their former parent through Owner.ref.
 * CopyAndConvertXmlStream buffers and parses the input, replaces a root of another name, then
 * walks the tree with the mutually recursive ProcessNode and ProcessChildren before the optional
 * build step and the save. Wrappers named *.list are dropped and their children recorded on the
 * grandparent as a semicolon-separated OId list. All steps share the document held in the xml
 * field.
 */
using System;
using System.IO;
using System.Xml;
using System.Linq.Expressions;
using ICSharpCode.SharpZipLib.Zip;
using LicenseBase.Db;
using LicenseBase.Db.Action;
using StorageBase.Db.LazyLoad;
using StorageBase.Db.Model;
using StorageBase.WorkServerInterface;
using Dapper;
using DapperExtensions;
using OnlineBase.Security;
using System.Xml.Xsl;
using System.Xml.XPath;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using System.Web.Http;

namespace StorageBase.Db.Action
{
    public class ConvertToFlatXml
	{
		public enum MindViewConvertMode
		{
			noaction,
			onlyallowversion6AndNewer,
			convertversion6AndNewer
		}

		protected XmlDocument xml;

		// http://msdn.microsoft.com/de-de/library/system.xml.xmlexception.hresult(v=vs.110).aspx
		public int XmlExceptionRootElementMissing = -2146232000;

		public ConvertToFlatXml()
		{
			xml = new XmlDocument();
			// A null resolver keeps loading from fetching external DTDs or entities named in the
			// input.
			xml.XmlResolver =null; //http://msdn.microsoft.com/en-us/library/system.xml.xmldocument.xmlresolver.aspx
		}

		/// <summary>
		/// True when the input read holds nothing but white space and a byte order mark.
		/// </summary>
		public static bool IsBlank(System.IO.MemoryStream body)
		{
			return string.IsNullOrWhiteSpace(System.Text.Encoding.UTF8.GetString(body.ToArray()).Trim('\uFEFF'));
		}

		public bool CopyAndConvertXmlStream(System.IO.Stream instream, System.IO.Stream outstream, MindViewConvertMode mode=MindViewConvertMode.noaction)
		{
			// The input is buffered so that, when parsing fails, IsBlank can inspect the same
			// bytes.
			var body = new System.IO.MemoryStream();
			try
			{
				instream.CopyTo(body);
				body.Position = 0;
				xml.Load(body);
			}
			catch(System.Xml.XmlException ex)
			{
				// Every XmlException has this HResult, so only a blank input counts as a missing root.
				if(ex.HResult==XmlExceptionRootElementMissing && IsBlank(body)) {
					return false; // root element missing
				}
				throw;
			}

			var root = xml.DocumentElement;
			// A root of another name is replaced by MWDocument3 holding its contents; the old
			// root's own attributes are not carried over.
			if (root.Name!="MWDocument3") {
				var nxml = new XmlDocument();
				nxml.XmlResolver=null;
				XmlDeclaration xmldecl;
				xmldecl = nxml.CreateXmlDeclaration("1.0", "UTF-8", null);
				nxml.AppendChild(xmldecl);
				var nroot = nxml.CreateElement("MWDocument3");
				nxml.AppendChild(nroot);
				nroot.InnerXml = root.InnerXml;
				xml = nxml;
				root = nroot;
			}

			foreach(XmlNode node in root.ChildNodes)
			{
				ProcessNode(node, null);
			}

			// check the version
			switch (mode) {
			// This runs after flattening, so a nested document element has already been moved up
			// to where the MWDocument3/document path looks.
			case MindViewConvertMode.onlyallowversion6AndNewer:
				CheckBuild();
				break;
			case MindViewConvertMode.convertversion6AndNewer:
				ConvertToVersion6AndNewer();
				break;
			default: 
				break;
			}

			xml.Save(outstream);
			return true;
		}

		protected void CheckBuild()
		{
			string build=null;

			var node = xml.SelectSingleNode("MWDocument3/document");

			if(node!=null) {
				var builditem = node.Attributes.GetNamedItem("build");
				if(builditem!=null) {

					build = builditem.Value;
				}
			}

			// A missing document element or build attribute yields 0 and is rejected like an older
			// build.
			if(ParseMajorBuild(build)<6) {
				throw new FileAction.MvdxFileNotMindView6();
			}
		}

		protected void ConvertToVersion6AndNewer()
		{
			var node = xml.SelectSingleNode("MWDocument3/document");

			if(node==null) {
				return;
			}

			var builditem = node.Attributes.GetNamedItem("build");
			if(builditem==null) {
				return;
			}

			// Only builds below 6 are raised, e.g. "5.1" becomes "6.0"; unlike CheckBuild, a
			// missing build is left alone.
			if(ParseMajorBuild(builditem.Value)<6) {
				builditem.Value="6.0";
			}
		}

		/// <summary>
		/// Reads the number before the first dot: "6.2.1" gives 6, "7" gives 7, and null, empty or
		/// non-numeric text such as "x.1" gives 0.
		/// </summary>
		protected int ParseMajorBuild(string build)
		{
			if(string.IsNullOrEmpty(build)) {
				return 0;
			}

			int intValue;

			if(build.IndexOf(".")==-1) {
				// is only build
				if(int.TryParse(build, out intValue)) {
					return intValue;
				} else {
					return 0;
				}
			} else {
				if(int.TryParse(build.Split('.')[0], out intValue)) {
					return intValue;
				} else {
					return 0;
				}
			}
		}

		protected void ProcessNode(XmlNode node, XmlNode parent, string parentlistname=null)
		{
			string nodeid;
			XmlNode OId = node.Attributes.GetNamedItem("OId");
			if(OId==null) {
				// create
				OId = xml.CreateAttribute("OId");
				// New ids are an upper-case GUID in braces, so Owner.ref and list attributes can
				// refer to every processed element.
				nodeid="{"+System.Guid.NewGuid().ToString().ToUpper()+"}";
				OId.Value=nodeid;
				node.Attributes.SetNamedItem(OId);
			} else {
				nodeid=OId.Value;
			}

			var root = xml.DocumentElement;
			node.ParentNode.RemoveChild(node);

			if(node.Name.EndsWith(".list")) {
				// Example: for <doc OId="A"><Topic.list Topic="x"><Topic
				// OId="B"/></Topic.list></doc>, doc gets Topic.list="x", then B is appended giving
				// "x;B", and B moves under the root with Owner.ref="A".
				var listname = node.Name.Substring(0, node.Name.Length-5);
				var listitem = node.Attributes.GetNamedItem(listname);
				if(listitem!=null) {
					var parentitemlist = xml.CreateAttribute(node.Name);
					parentitemlist.Value=listitem.Value;
					parent.Attributes.SetNamedItem(parentitemlist);
				}

				string listparentname = node.Name;
				ProcessChildren(node.ChildNodes, parent, listparentname);
			}else {


				root.AppendChild(node);

				if(parent != null)
				{
					XmlAttribute ownerRefAtt = xml.CreateAttribute("Owner.ref");
					ownerRefAtt.Value = parent.Attributes.GetNamedItem("OId").Value;
					node.Attributes.SetNamedItem(ownerRefAtt);

					if(parentlistname != null)
					{
						// The id is added to the parent's list attribute after a ";" unless a
						// substring search finds it already; with no attribute the list starts
						// with this id alone.
						XmlNode parentAttNode = parent.Attributes.GetNamedItem(parentlistname);
						if(parentAttNode == null)
						{
							parentAttNode = xml.CreateAttribute(parentlistname);
							parentAttNode.Value = nodeid;
						}
						else if(parentAttNode.Value.IndexOf(nodeid) == -1)
						{
							parentAttNode.Value = parentAttNode.Value + ";" + nodeid;
						}
						parent.Attributes.SetNamedItem(parentAttNode);
					}
				}

				ProcessChildren(node.ChildNodes, node);
			}
		}

		protected void ProcessChildren(XmlNodeList children, XmlNode parent, string parentname=null)
		{
			var enumer = children.GetEnumerator();
			enumer.Reset();
			bool more = true;
			// The enumerator is advanced before each node is processed, because ProcessNode
			// removes that node from this live child list.
			more = enumer.MoveNext();
			while(more) {
				XmlNode node = (XmlNode) enumer.Current;
				more = enumer.MoveNext();
				ProcessNode(node, parent, parentname);
			}
		}
	}
}
