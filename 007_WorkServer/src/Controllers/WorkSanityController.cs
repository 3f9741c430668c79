/*
 * Checks stored part files against the revision numbers recorded in each work unit's database,
 * with two small maintenance actions and a response-compression filter beside it. Storage access
 * goes through GetStorage, which reads a cached Storage record, and GetStorageIO, which picks a
 * local-disk or blob backend from that record's data center. Database access goes through
 * WorkServerContext's static connection string: each action resets the connection and points it at
 * a work unit's database before reading Current. Index walks all open documents grouped by work
 * unit, compares the newest stored file name of each loaded or changed part with its expected
 * revision, and keeps the result list in s_errorList.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using OnlineBase;
using StorageBase.Core;
using StorageBase.Db;
using StorageBase.Db.Cache;
using StorageBase.Db.Model;
using WorkServer.Db;
using WorkServer.Db.Cache;
using WorkServer.Db.Model;

namespace WorkServer.Controllers
{
	[Authorize]
	public class WorkSanityController : WorkBaseController
	{
		/// <summary>
		/// For DEV storage Con1 is a folder path, and a leading "~" is resolved as an
		/// application-relative path through MapPath. Any other data center gets a BlobStorageIO
		/// built from Con1 and Con2.
		/// </summary>
		protected IStorageIO GetStorageIO(System.Guid id)
		{
			var storage = GetStorage(id);

			if (storage.DataCenter == EDatacenter.DEV)
			{
				if (storage.Con1.StartsWith("~"))
				{
					return new HDStorageIO(System.Web.Hosting.HostingEnvironment.MapPath(storage.Con1));
				}
				else
				{
					return new HDStorageIO(storage.Con1);
				}
			}
			else
			{
				return new BlobStorageIO(storage.Con1, storage.Con2);
			}
		}

		protected Storage GetStorage(System.Guid id)
		{
			return StorageCache.Instance.GetWorkStorage(id);
		}

		public ActionResult CreateEmptyBlob(System.Guid storageId, string ContainerName, string BlobName)
		{
			var storage = GetStorage(storageId);
			// Only DEV storage is checked against the folder root, repeating the root resolution
			// of GetStorageIO; a name that leaves the root returns 400 before anything is opened,
			// while blob storage skips the check.
			if (storage.DataCenter == EDatacenter.DEV)
			{
				string root = storage.Con1.StartsWith("~")
					? System.Web.Hosting.HostingEnvironment.MapPath(storage.Con1)
					: storage.Con1;
				if (!IsInsideFolder(root, ContainerName, BlobName))
				{
					return new HttpStatusCodeResult(400);
				}
			}

            var io = GetStorageIO(storageId);
			
			// The write stream is opened with null content and disposed at once without writing to
			// it.
			var strm = io.Write(ContainerName, BlobName,null);
			strm.Dispose();

			return this.Content("ok");
		}

		/// <summary>
		/// The root becomes a full path ending in exactly one separator, so a sibling folder such
		/// as "store2" cannot pass a "store" prefix. GetFullPath then resolves any ".." segments:
		/// root "C:\store" with container ".." and blob "x" gives "C:\x", which fails the
		/// "C:\store\" prefix. Null names count as empty, and an empty root falls back to the
		/// current directory.
		/// </summary>
		private static bool IsInsideFolder(string root, string containerName, string blobName)
		{
			string basePath = System.IO.Path.GetFullPath(string.IsNullOrEmpty(root) ? "." : root)
				.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar)
				+ System.IO.Path.DirectorySeparatorChar;
			string target = System.IO.Path.GetFullPath(System.IO.Path.Combine(basePath,
				containerName ?? string.Empty, blobName ?? string.Empty));
			return target.StartsWith(basePath, System.StringComparison.OrdinalIgnoreCase);
		}

        public ActionResult UpdateXmlRevision(System.Guid partId, System.Guid WorkUnitId, int xmlRevision)
        {
            var workUnit = WorkUnitCache.Instance.GetWorkUnit(WorkUnitId);
            // The reset comes before the new connection string and before Current is read, the
            // same order every action here keeps.
            WorkServerContext.ResetConnection();
            WorkServerContext.ConnectionString = workUnit.WorkDBConnection;
            WorkServerContext.Current.UpdateXmlRevision(partId, xmlRevision);
            return this.Content("ok");
        }

		public ActionResult Part(System.Guid Id, System.Guid WorkUnitId)
		{
			var workUnit = WorkUnitCache.Instance.GetWorkUnit(WorkUnitId);
			WorkServerContext.ResetConnection();
			WorkServerContext.ConnectionString = workUnit.WorkDBConnection;

			var part = WorkServerContext.Current.GetDocumentPart(Id);
			IEnumerable<string> parts = GetStorageIO(part.Storage_Id).GetFiles(part.ContainerName);
			// A part without a BlobName is stored under its Id, and that string filters the
			// container listing.
			string blobname = part.BlobName ?? part.Id.ToString();
			string newestRevision = GetNewestRevision(parts, blobname);

            ViewBag.PartName = newestRevision;
            ViewBag.WorkUnit = workUnit;

            return View(part);
		}

        /// <summary>
        /// Keeps names containing the filter as a substring, parses the text after the last '-' and
        /// returns the name with the highest number. Ties keep the earlier name because the test is
        /// strictly greater. With "a-rev-3", "a-rev-7" and "a", "a-rev-7" wins; if no number above
        /// zero parses, the first match is returned, and null when nothing matches.
        /// </summary>
        protected string GetNewestRevision(IEnumerable<string> parts, string nameFilter)
        {
            var filtered = from p in parts
                           where p.Contains(nameFilter)
                           select p;

            int currentRevision = 0;
            int revision = 0;
            string newestRevisionName = null;
            foreach (var part in filtered)
            {
                if (newestRevisionName == null)
                    newestRevisionName = part;

                int pos = part.LastIndexOf('-');
                if (pos > -1 && int.TryParse(part.Substring(pos + 1), out revision))
                {
                    if (revision > currentRevision)
                    {
                        currentRevision = revision;
                        newestRevisionName = part;
                    }
                }
            }
            return newestRevisionName;
        }

        /// <summary>
        /// Static, so it is shared by all requests and replaced as a whole at the end of each Index
        /// run.
        /// </summary>
        public static List<ErrorPartModel> s_errorList = new List<ErrorPartModel>();
        public ActionResult Index()
        {
            WorkServer.Db.Cache.WorkUnitCache.Instance.GetAll();

            var errors = new List<ErrorPartModel>();

            // Sorting by work unit lets the loop switch connection and reload the part list only
            // when the work unit changes.
            var opendocs = StorageContext.Current.GetAllOpenDocuments().OrderBy(d=>d.WorkUnit_Id);
            WorkUnit workUnit = null;
            var workUnit_id = System.Guid.Empty;
            List<WorkServerContext.AdminOpenParts> parts = null;
            foreach (var doc in opendocs)
            {
                if (workUnit_id != doc.WorkUnit_Id)
                {
                    WorkServerContext.ResetConnection();
                    workUnit = WorkUnitCache.Instance.GetWorkUnit(doc.WorkUnit_Id);
                    workUnit_id = doc.WorkUnit_Id;
                    WorkServerContext.ConnectionString = workUnit.WorkDBConnection;
                    parts = WorkServerContext.Current.GetDocumentParts().OrderBy(u => u.Document_Id).ToList();
                }

                WorkServerContext.AdminOpenParts lastpart = null;
                IStorageIO io = null;
                IEnumerable<string> fileNames = null;
                foreach(var part in parts.Where(p=>p.Document_Id==doc.File_Id))
                {
                    if (part.State == DocumentPart.StateType.loaded || part.State == DocumentPart.StateType.changed)
                    {
                        // lastpart is null at the start of each document, so the first qualifying
                        // part opens a new IStorageIO, and later parts reuse it while the storage
                        // stays the same.
                        if (lastpart == null || lastpart.Storage_Id != part.Storage_Id)
                        {
                            io = GetStorageIO(part.Storage_Id);
                        }

                        // Every part in this loop belongs to the same document, so the listing is
                        // fetched once per document, from the container of its first loaded or
                        // changed part.
                        if (lastpart == null || lastpart.Document_Id != part.Document_Id)
                        {
                            fileNames = io.GetFiles(part.ContainerName);
                        }

                        var b = part.BlobName ?? part.Id.ToString();
                        // XML parts are compared with XmlRevision and all others with Revision.
                        var rev = part.PartType == PartType.XML ?
                            part.XmlRevision : part.Revision;
                        var newestFilename = GetNewestRevision(fileNames, b);

                        // A missing file, or a newest name without "rev-", is reported as a
                        // missing revision.
                        if (string.IsNullOrEmpty(newestFilename) ||
                           !newestFilename.Contains("rev-"))
                        {
                            errors.Add(new ErrorPartModel
                                {
                                    part = part,
                                    ErrorString = "Part '" + b + "-rev" + rev + "' does not exist",
                                    storage = io,
                                    WorkUnit = workUnit
                                });
                        }
                        else
                        {
                            // Parses the text after the first "rev-": "abc-rev-12" gives 12.
                            // int.Parse throws when that text is not a whole number.
                            int currentRev = int.Parse(
                                newestFilename.Substring(newestFilename.IndexOf("rev-") + 4)
                                );
                            if (currentRev != rev)
                            {
                                errors.Add(new ErrorPartModel
                                    {
                                        part = part,
                                        ErrorString = "Part '" + b + "-rev" + rev + "' does not exist, but rev "
                                            + currentRev + " does",
                                        storage = io,
                                        WorkUnit = workUnit
                                    });

                            }
                        }

                        lastpart = part;
                    }
                }
            }
            s_errorList = errors;
			return View(errors);
		}

        /// <summary>
        /// One row of the sanity report; InfoString is never set in this controller.
        /// </summary>
        public class ErrorPartModel
        {
            public WorkServerContext.AdminOpenParts part { get; set; }
            public IStorageIO storage { get; set; }
            public string ErrorString { get; set; }
            public string InfoString { get; set; }
            public WorkUnit WorkUnit { get; set; }
        }

	}

    /// <summary>
    /// Header values are lowercased and matched as substrings, with deflate checked before gzip, so
    /// a client listing both gets deflate. A missing or empty Accept-Encoding header leaves the
    /// response uncompressed.
    /// </summary>
    public class CompressAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            var acceptEncoding = filterContext.HttpContext.Request
                                .Headers["Accept-Encoding"];
            if (string.IsNullOrEmpty(acceptEncoding)) return;

            acceptEncoding = acceptEncoding.ToLowerInvariant();

            var response = filterContext.HttpContext.Response;

            if (acceptEncoding.Contains("deflate")) 
            {
                 response.AppendHeader("Content-encoding", "deflate");
                 // The compressor wraps the current Filter, so any filter already installed still
                 // runs under it.
                 response.Filter = new System.IO.Compression.DeflateStream(
                                    response.Filter, System.IO.Compression.CompressionMode.Compress);
            }
            else if (acceptEncoding.Contains("gzip")) 
            {
                response.AppendHeader("Content-encoding", "gzip");
                response.Filter = new System.IO.Compression.GZipStream(
                                    response.Filter, System.IO.Compression.CompressionMode.Compress);
            }
        }
    }
}
