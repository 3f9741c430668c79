/*
 * Stores named files on local disk, each container being a folder under one root directory. Every
 * method builds its paths through Combine, which throws for names that resolve outside or onto
 * their base, and Write creates the container folder on first use.
 */
using System;
using System.Linq;
using System.IO;
using PelviLin;
using System.Collections.Generic;

namespace StorageBase.Core {
	public class HDStorageIO : IStorageIO {
		protected string RootPath;
		// The platform's separator, so containers are folders under the root on any system.
		static readonly string Sep = Path.DirectorySeparatorChar.ToString();
		/// <summary>
		/// Appending the separator keeps later root-plus-name joins from fusing a name onto the
		/// root's last segment.
		/// </summary>
		public HDStorageIO(string path) {
			RootPath = path;
			if (!RootPath.EndsWith(Sep))
				RootPath += Sep;
		}

		string Combine (string basePath, string name) {
			string root = Path.GetFullPath (basePath.EndsWith (Sep) ? basePath : basePath + Sep);
			string full = Path.GetFullPath (root + name);
			// For example, root /data/ with name ../etc resolves to /etc and throws, while an
			// empty name resolves to the root itself and fails the length test.
			if (!full.StartsWith (root, StringComparison.OrdinalIgnoreCase) || full.Length <= root.Length)
				throw new UnauthorizedAccessException ("Invalid path: " + name);
			return full;
		}

		void EnsureFolder (string path) {
			if (!Directory.Exists (path)) {
				Directory.CreateDirectory (path);
			}
		}

		public Stream Write (string container, string name, string contenttype=null) {

			string path = Combine (RootPath, container);
			EnsureFolder (path);
			path = Combine (path, name);
			// File.Create overwrites any existing file, and the caller must dispose the returned
			// stream.
			return File.Create (path);
		}

		public Stream Read (string container, string name) {
			return File.OpenRead (Combine (Combine (RootPath, container), name));
		}

		public bool Delete (string container, string name) {
			string path = Combine (Combine (RootPath, container), name);
			if (! File.Exists (path)) {
				return false;
			}
			File.Delete (path);
			return true;
		}

		public bool DeleteContainer (string container) {
			string path = Combine (RootPath, container);
			if (Directory.Exists (path)) {
				// The recursive delete removes the folder with its files, and a missing container
				// still returns true.
				Directory.Delete (path, true);
			}
			return true;
		}

		public IEnumerable<string> GetContainers() {
			DirectoryInfo di = new DirectoryInfo(RootPath.TrimEnd(Path.DirectorySeparatorChar));
			return di.GetDirectories().Select (x => x.Name);
		}

		public IEnumerable<string> GetFiles(string container) {
			List<string> result = new List<string>();
			string path = Combine (RootPath, container);
			// A missing container lists as empty instead of throwing.
			if (!Directory.Exists (path))
				return result.ToArray();
			foreach(string file in Directory.EnumerateFiles(path)) {
				result.Add (Path.GetFileName(file));
			}
			return result.ToArray();

		}
	}
}
