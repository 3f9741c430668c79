/*
 * Saves multipart upload parts as files under the given root and deletes those files when
 * disposed.
 */
using System;
using System.Net.Http;
using System.IO;

namespace StorageBase.Core {

	public class MultipartFormDataStreamProviderEx : MultipartFormDataStreamProvider, IDisposable {
		public MultipartFormDataStreamProviderEx(string root) : base(root) {
		}

		/// <summary>
		/// Disposing removes every saved part file.
		/// </summary>
		public void Dispose () {
			foreach (MultipartFileData fileData in this.FileData) {
				File.Delete (fileData.LocalFileName);
			}
		}

	}
}
