/*
 * Implements StorageBase's work-server interface. Each method opens the presence action for the
 * given document id and hands the call to it. When Open returns null, the bool methods return
 * false and the void methods do nothing.
 */
using System;
using StorageBase.Db.Model;
using WorkServer.Db.Action;

namespace WorkServer.WorkServerInterface
{
	public class WorkServer : StorageBase.WorkServerInterface.IWorkserver
	{
		public bool RemoveInactiveUsers(Guid docid)
		{
			var dpa = DocumentPresenceAction.Open(docid, true);
			if (dpa == null)
			{
				return false;
			}

			// Passes a span of minus three days and returns the action's result unchanged.
			return dpa.RemoveInactiveUsers(TimeSpan.FromDays(-3));
		}

		public bool RenameDocument(Guid docid, string newname)
		{
			var dpa = DocumentPresenceAction.Open(docid, true);
			if (dpa == null)
			{
				return false;
			}

			dpa.Rename(newname);
			return true;
		}

		public void SaveWorkDocument(Guid docid)
		{
			var dpa = DocumentPresenceAction.Open(docid, true);
			if (dpa == null)
			{
				return;
			}
			dpa.SaveDocument();
		}

		public void ClearDocumentUsers(Guid docid)
		{
			var dpa = DocumentPresenceAction.Open(docid, true);
			if (dpa == null)
			{
				return;
			}
			dpa.ClearDocumentUsers();
		}

	}
}
