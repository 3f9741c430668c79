/*
 * Moves a stored file's content between storage and streams, checking read or write access and
 * holding a StorageDbObjectLock for the current user meanwhile. A binary file is one part passed
 * through unchanged; any other file is a set of named parts exchanged as a zip archive. On export,
 * XML parts can be run through a cached mvflat2hierarchy.xsl transform, with a second transform
 * for MindViewData exports. On import, CreatePartsMvdxStream routes most entries through
 * ConvertToFlatXml inside one transaction, then stores the new revision, size and modifier.
 */
using System;
using System.IO;
using System.Xml;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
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
using LicenseBase;
using System.Web.Mvc;

namespace StorageBase.Db.Action
{
	public class FileIOAction : FileAction
	{
		/// <summary>
		/// Compiled once and shared by all instances; read and assigned only under
		/// flat2hierarchyLock.
		/// </summary>
		private static XslCompiledTransform flat2hierarchyTransform;
		private static readonly object flat2hierarchyLock = new object();
		public FileIOAction(Guid id) :
			base(id)
		{
		}

		public FileIOAction(Db.Model.File file) : base(file)
		{
		}

		public void Save()
		{
		}

		public enum MindViewSaveMode {
			SaveMode_Flat,
			SaveMode_Beautified,
			SaveMode_BeautifiedForExport
		}

		public void CopyToStream(Stream stream, MindViewSaveMode savemode=MindViewSaveMode.SaveMode_Beautified)
		{
			CheckSecurity(AccessType.Read);	
			WorkServerInstance.WorkServer.SaveWorkDocument(ItemId);

			var userid = UserLogin.CurrentUser.Id;
			using (var l = new StorageDbObjectLock(ItemId, userid)) {
				var parts = Item.Parts.ToList();
				// With no parts nothing is written to the stream, not even an empty zip.
				if(parts.Count()==0) {
					return;
				}
				if (Item.Binary) {
					using ( var instream = new PartAction(parts[0]).GetReadStream() )  {
						instream.CopyTo(stream);
					}
				} else {
					byte[] buffer = new byte[1024];
					using (var zipstream = new ZipOutputStream(stream)) {
						// Code page 65001 is UTF-8, so non-ASCII part names survive in entry
						// names; ZipStrings.CodePage is static, so the setting applies
						// process-wide.
						ZipStrings.CodePage = 65001;
						zipstream.UseZip64 = UseZip64.Off;
						XslCompiledTransform trans = null;
						if (savemode == MindViewSaveMode.SaveMode_Beautified || savemode == MindViewSaveMode.SaveMode_BeautifiedForExport) {
							// Loaded on first use with scripts enabled and reused afterwards; the
							// lock keeps two requests from loading it at once.
							lock (flat2hierarchyLock) {
								if (flat2hierarchyTransform == null) {
									XsltSettings xsltsettings = new XsltSettings(false, true); // aktiviert <script>
									var loaded = new XslCompiledTransform();
									loaded.Load(SWSettings.Instance.Root +  @"Transformations\mvflat2hierarchy.xsl", xsltsettings, new XmlUrlResolver());
									flat2hierarchyTransform = loaded;
								}
								trans = flat2hierarchyTransform;
							}
						}
						foreach(var part in parts) {
							PartLazyLoaded partl = new PartLazyLoaded(part);
							// Stored names use backslashes and zip entries forward slashes, the
							// reverse of the mapping in CreatePartsMvdxStream.
							zipstream.PutNextEntry(new ZipEntry( part.Name.Replace("\\", "/") ));
							var inputstream = new StorageAction(Item.Storage).Read(partl, partl.Revision);
							// In SaveMode_Flat trans stays null, so every part, XML included, is
							// copied byte for byte below.
							if (part.PartType==PartType.xml && trans!=null) {
								XmlDocument xmldoc = new XmlDocument();
								xmldoc.XmlResolver=null;
								xmldoc.Load(inputstream);
								
								// MindViewData (any case) is transformed, buffered and reparsed,
								// then mvatt2links.xsl receives docurl: the GetPart route of
								// Api/File with the current request's scheme plus
								// "?Id=<ItemId>&Part="; this needs a current HTTP request.
								if (savemode == MindViewSaveMode.SaveMode_BeautifiedForExport && part.Name.ToLower() == "mindviewdata") {
									using(var memoryStream = new MemoryStream()) {
										using(var writer = new StreamWriter(memoryStream)) {
											trans.Transform(xmldoc, null, writer);
											XmlDocument xmldoc2 = new XmlDocument();
											xmldoc2.XmlResolver = null;
											memoryStream.Position = 0;
											xmldoc2.Load(memoryStream);
											string linkurl = new System.Web.Mvc.UrlHelper(System.Web.HttpContext.Current.Request.RequestContext).RouteUrl(
												null,
												new {
													action = "GetPart",
													controller = "Api/File"
												},
												System.Web.HttpContext.Current.Request.Url.Scheme
											);
											linkurl+="?Id="+ItemId+"&Part=";
											XslCompiledTransform trans2 = new XslCompiledTransform();
											XsltArgumentList xsltArgs = new XsltArgumentList();
											xsltArgs.AddParam("docurl", "", linkurl);
											trans2.Load(SWSettings.Instance.Root +  @"Transformations\mvatt2links.xsl");
											trans2.Transform(xmldoc2, xsltArgs, zipstream);
										}
									}
								} else {
									trans.Transform(xmldoc, null, zipstream);
								}

								inputstream.Close();
								zipstream.CloseEntry();
							} else {
								var lebt = buffer.Length;
								// Copies in chunks of at most 1024 bytes until Read returns 0.
								while (lebt > 0) {
									lebt = inputstream.Read(buffer, 0, lebt);
									if (lebt > 0) {
										zipstream.Write(buffer, 0, lebt);
									}
								}
								zipstream.CloseEntry();
								inputstream.Close();
							}
						}
						zipstream.Finish();
						return;
					}
				}
			}
		}

		public Stream GetReadStream()
		{
			CheckSecurity(AccessType.Read);
			var userid = UserLogin.CurrentUser.Id;
			using (var l = new StorageDbObjectLock(ItemId, userid)) {
				// Only a file whose open state is CLOSED may be streamed; a multi-part file raises
				// NotSupportedException, and GetWriteStream follows the same rules.
				if(GetOpenState() != OpenDocument.OpenState.CLOSED) throw new FileOpenException();
				var parts = Item.Parts.ToList();
				if(parts.Count()==0) {
					return null;
				} else if (Item.Binary) {
					return new PartAction(parts[0]).GetReadStream();
				} else {
					throw new NotSupportedException();
				}
			}
		}

		public Stream GetWriteStream()
		{
			CheckSecurity(AccessType.Write);
			var userid = UserLogin.CurrentUser.Id;
			using (var l = new StorageDbObjectLock(ItemId, userid)) {
				if(GetOpenState() != OpenDocument.OpenState.CLOSED) throw new FileOpenException();
				if(Item.Parts.Count()==0) {					
					return null;
				} else {
					var parts = Item.Parts.ToList();
					if (Item.Binary) {
						return new PartAction(parts[0]).GetWriteStream(true); 
					} else {
						throw new NotSupportedException();
					}
				}
			}
		}

		public bool CreatePartsFromZipStream(Stream inputStream)
		{
			CheckSecurity(AccessType.Write);
			// Zip import is only for multi-part files, so a binary file is rejected before any
			// lock is taken.
			if (Item.Binary) {
				throw new MultiplePartsInBinaryFileException();
			}
			var userid = UserLogin.CurrentUser.Id;
			using (var l = new StorageDbObjectLock(ItemId, userid)) {
			using (ZipInputStream zipstream = new ZipInputStream(inputStream)) {
				ZipEntry entry;
				while((entry=zipstream.GetNextEntry())!=null) {
					var partafter = CreatePartObject( entry.Name, true );
					// Stops at the first entry for which CreatePartObject returns null, returning
					// false.
					if(partafter==null) {
						return false;
					}
					using ( Stream partafterstream = new PartAction(partafter).GetWriteStream(true) ) {
						zipstream.CopyTo(partafterstream);
						partafterstream.Close();
					}
				}
			} // using ZipInputStream
			} // using
			return true;
		}

		public bool CreatePartsMvdxStream(Stream inputStream, ConvertToFlatXml.MindViewConvertMode mode = ConvertToFlatXml.MindViewConvertMode.onlyallowversion6AndNewer)
		{
			CheckSecurity(AccessType.Write);
			var userid = UserLogin.CurrentUser.Id;
			using (var l = new StorageDbObjectLock(ItemId, userid, TimeSpan.FromMinutes(30))) {
				// Every part write and the revision update share this scope, which is completed
				// only after the loop.
				using (StorageTransactionScope trans = new StorageTransactionScope()) {
				using (ZipInputStream zipstream = new ZipInputStream(inputStream)) {
					ZipStrings.CodePage = 65001;
					ZipEntry entry;
					while((entry=zipstream.GetNextEntry())!=null) {
						if (entry.IsDirectory) {
							continue;
						}
						string partname = entry.Name.Replace('/', '\\');
						var xmlflat = false;
						// Top-level entries except preview.png (any case), and names starting with
						// mvsettings, ending in .styles or under review\, are parsed as XML; e.g.
						// "MindViewData" and "review\n1" convert, "images\p.png" is copied raw.
						if (!partname.Contains('\\') && partname.ToLower() != "preview.png") {
							xmlflat = true;
						}
						if (partname.StartsWith("mvsettings") || partname.EndsWith(".styles") || partname.StartsWith(@"review\")) {
							xmlflat = true;
						}
						var partafter = CreatePartObject( partname , !xmlflat, null, 1, entry.Size );
						if(partafter==null) {
							// Returning here, like an exception from the conversion, leaves
							// trans.Complete() uncalled.
							return false;
						}
						using ( Stream partafterstream = new PartAction( new PartLazyLoaded( partafter, Item) ).GetWriteStream() ) {
							// convert mviewdata xml from nested to flat
							if (xmlflat) {
								ConvertToFlatXml convert = new ConvertToFlatXml();

								var convertMode = ConvertToFlatXml.MindViewConvertMode.noaction;
								// Only the entry named exactly MindViewData (case-sensitive) gets
								// the requested version mode; other XML parts are only flattened.
								if (entry.Name == "MindViewData") {
									convertMode = mode;
								}
								// The bool result is ignored, so a blank XML entry leaves its part
								// empty.
								convert.CopyAndConvertXmlStream(zipstream, partafterstream, convertMode);
							} else {
								// regular file
								zipstream.CopyTo(partafterstream);
							}
							partafterstream.Close();
						}
						// Revision rises by one per stored entry and Size adds each declared entry
						// size; both are persisted once, by FileUpdateRevSize after the loop.
						Item.Revision++;
						Item.Size += entry.Size;
					}
				} // using ZipInputStream
				Item.ModifyByUserId = UserLogin.CurrentUser.Id;
				Item.ModifyByUser = UserLogin.CurrentUser.Name;
				StorageContext.Current.FileUpdateRevSize(Item);
				trans.Complete();
				}
			} // using
			return true;
		}

    }
}
