/*
 * Reports a user's file count and storage usage by delegating to the current StorageContext.
 */
using System;
using StorageBase.Db;
using PelviLin;

namespace StorageBase.Core {
	public class UserQuotas {

		public static int GetUserFileCount (Guid userId) {
			return StorageContext.Current.GetUserFileCount (userId);
		}

		public static int GetUserStorageUsage (Guid userId) {
			return StorageContext.Current.GetUserStorageUsage (userId);
		}

	}
}
