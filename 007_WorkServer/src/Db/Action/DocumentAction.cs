#define TRACE
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Transactions;
using System.Web;
using System.Xml;
using System.Xml.Linq;
using DapperExtensions;
using LicenseBase.Db.Action;
using LicenseBase.Db.Model;
using LicenseBase.Security;
using Microsoft.AspNet.SignalR;
using OnlineBase;
using StorageBase.Db;
using StorageBase.Db.Action;
using StorageBase.Db.Cache;
using StorageBase.Db.LazyLoad;
using StorageBase.Db.Model;
using StorageBase.JSON;
using WorkServer.Db.Cache;
using WorkServer.Db.LazyLoad;
using WorkServer.Db.Model;
using WorkServer.Hubs;
using WorkServer.JSON;
using WorkServer.Notify;
using AccessType = StorageBase.Db.Model.AccessType;
using File = StorageBase.Db.Model.File;
using SecurityException = OnlineBase.Security.DBAccess.SecurityException;

namespace WorkServer.Db.Action
{
	public class DocumentAction
	{
		private static readonly int OpenRetryCount = 5;
		private static readonly int OpenRetryDelayMs = 2000;
		private static readonly int WaitForOpenRetryCount = 10;
		private static readonly int WaitForOpenDelayMs = 2000;

		/// <summary>
		/// Defines the maximum allowed time rage for opening a document. Opendocument.TimeOut is compared to this timespan to deduce if
		/// a document is hanging in a opening state.
		/// </summary>
		public static TimeSpan DefaultDocumentTimeout = TimeSpan.FromMinutes(1);

		/// <summary>
		/// The Id of this WorkServer. Used when notifying long-poll requests about events from this server.
		/// </summary>
		public static string ServerId
		{
			get
			{
				if (_serverid == null)
					_serverid = Guid.NewGuid().ToString();

				return _serverid;
			}
		}
		private static string _serverid = null;

		private Storage _Storage;

		#region constructors

		public Document Document { get; protected set; }

		public int XmlExceptionRootElementMissing = -2146232000;

		public DocumentAction(Guid docid)
		{
			Document = Get(docid);
		}

		public DocumentAction(Document doc)
		{
			Document = doc;
		}

		public JSONDocument GetJsonDocument()
		{
			// Use JSONConvert and force cast to JSONDocument
			return (JSONDocument)OnlineBase.Converter.JsonConverterFactory.Instance.Convert(Document);
		}

		#endregion

		#region storage

		public static Document Get(Guid id)
		{
			return WorkServerContext.Current.GetDocument(id);
		}

		/// <summary>
		/// When having multiple simultaneus clients and they attempt to open the same document, we experienced deadlocks that could
		/// not be avoided. This method retries opening a document if the first attempt fails.
		/// </summary>
		/// <param name="docid"></param>
		/// <returns></returns>
		protected static Document OpenInternalWithRetry(Guid docid, bool openexisting = false, TimeSpan? timeout = null)
		{
			Exception lastException = null;
			OpenDocument odoc;

			for (int i = 0; i < OpenRetryCount; i++)
			{
				lastException = null;
				try
				{
					Document tmpdoc = OpenInternal(docid, openexisting, timeout);
					// A null result with openexisting false means the open raced with another
					// creator, so the loop tries again instead of returning null.
					if (tmpdoc == null && openexisting == false)
						continue;

					return tmpdoc;
				}
				catch (DocumentHanging e)
				{
					lastException = e;
					break;
				}
				catch (ClientDisconnect e)
				{
					throw e;
				}
				catch (SecurityException e)
				{
					throw e;
				}
				catch (Exception e)
				{
					lastException = e;
					Trace.WriteLine("Could not find WorkUnit, looking it up\n" + e.Message);
				}

				// No HTTP context means the request is gone, so sleeping and retrying would only
				// hold a thread for nobody.
				if (HttpContext.Current == null)
					throw new ClientDisconnect();

				Thread.Sleep(OpenRetryDelayMs);
			}

			odoc = DapperExtensions.DapperExtensions.Get<OpenDocument>(StorageContext.Current.Connection, docid);
			if (odoc != null)
			{
				// An OpenDocument still in opening or saving after all retries is treated as
				// stuck. Inactive users are pruned if a work copy exists; otherwise the storage
				// row is deleted so a later open can start over.
				if (odoc.State == OpenDocument.OpenState.opening || odoc.State == OpenDocument.OpenState.saving)
				{
					// DocumentPresenceAction reads from the work database of the unit that owns
					// the document, so the connection must point there first.
					WorkServerContext.ConnectionString = WorkUnitCache.Instance.GetWorkUnit(odoc.WorkUnit_Id).WorkDBConnection;

					DocumentPresenceAction da = new DocumentPresenceAction(docid);
					if (da.Document != null)
					{
						da.RemoveInactiveUsers();
					}
					else
					{
						DapperExtensions.DapperExtensions.Delete(StorageContext.Current.Connection, odoc);
					}

					if (lastException == null)
						lastException = new Exception("Document state is " + odoc.State);
				}
			}

			// Reached only after every retry failed or a hanging document was detected; the inner
			// exception is the last failure, or a synthetic one naming the stuck state.
			throw new TimeoutOpen(lastException);
		}

		private static Document OpenInternal(Guid docid, bool openexisting = false, TimeSpan? timeout = null)
		{
			bool created = false;
			var user = UserLogin.CurrentUser.Id;
			var datacenter = StorageManager.GetCurrentDatacenter();
			OpenDocument opendoc = null;

			try
			{
				WorkUnit workunit;
				// The cache may lag behind the database; the lock block below re-reads the row to
				// close that gap.
				opendoc = OpenDocumentCache.Instance.GetOpenDocument(docid);
				if (opendoc == null)
				{
					// Create new open document
					if (openexisting == true)
						return null;

					FileAction fa = new FileAction(docid);
					var sec = fa.GetAccessForUser(user);
					// Access is checked before any row is inserted, so a user without view rights
					// never leaves an OpenDocument behind.
					if (sec == AccessType.None)
						throw new OnlineBase.Security.DBAccess.ViewNotAllowed(null);

					Log.Debug("Creating new OpenDocument: " + docid);

					// It can happen that it has compared OpenDocumentCache without detecting the new one - check database again
					using (new StorageDbObjectLock(docid, user, TimeSpan.FromSeconds(30)))
					{
						opendoc = StorageContext.Current.Connection.Get<OpenDocument>(docid);
						// Another request created the row between the cache check and the lock;
						// RetryOpen sends the caller round the retry loop so it joins that open.
						if (opendoc != null)
						{
							// Retry opening - hopefully the new open document will be added to cache by the on new create
							throw new RetryOpen();
						}

						workunit = WorkUnitCache.GetBestWorkUnit(datacenter);
						opendoc = new OpenDocument();
						opendoc.File_Id = docid;
						opendoc.WorkUnit_Id = workunit.Id;
						opendoc.State = OpenDocument.OpenState.opening;
						StorageContext.Current.Connection.Insert(opendoc);
						// Marks that this call owns the new row, so the catch below deletes it on
						// failure and does not block later opens.
						created = true;
					}
				}
				else
				{
					workunit = WorkUnitCache.Instance.GetWorkUnit(opendoc.WorkUnit_Id);
					var testuser = UserLogin.CurrentUser;
					WorkServerContext.ConnectionString = workunit.WorkDBConnection;

					// Blocks until the other opener has finished copying the document to its work
					// unit.
					opendoc = WaitForDocumentToOpen(docid, opendoc);
				}

				// Open document is ready to be used meaening that the storagedocument isready to be consumed
				WorkServerContext.ConnectionString = workunit.WorkDBConnection;
				Document doc = Get(docid);
				// Fast path: the work copy exists and the storage row says open, so no lock or
				// copy is needed.
				if (doc != null && opendoc != null && opendoc.State == OpenDocument.OpenState.open)
				{
					if (timeout != null)
					{
						doc.TimeOut = DateTime.UtcNow + timeout.Value;
						WorkServerContext.Current.DocumentSetTimeOut(doc);
					}

					return doc;
				}

				// A random lock owner means every caller competes for the lock, including repeat
				// calls from the same user.
				using (new WorkDbObjectLock(docid, Guid.NewGuid(), TimeSpan.FromMinutes(5)))
				{
					using (var ts = new WorkTransactionScope())
					{
						doc = Get(docid);		// Check again inside lock
						if (doc == null)
						{
							// We have to reload after wait - otherwise we are going to use outdated objects
							opendoc = StorageContext.Current.Connection.Get<OpenDocument>(docid);
							if (opendoc == null)
							{
								// The row vanished, for example because a close ran meanwhile;
								// dropping the cache entry keeps the retry from seeing the stale
								// one.
								OpenDocumentCache.Instance.RemoveOpenDocument(docid);
								throw new RetryOpen();
							}

							// The row belongs to another work unit or is being saved back, so
							// copying here would create a second, conflicting work copy.
							if (opendoc.WorkUnit_Id != workunit.Id || opendoc.State == OpenDocument.OpenState.saving)
							{
								// Weird - maybe the workunit does not recognize the deletion yet - retry
								throw new RetryOpen();
							}

							// Not found in cache - look in database
							doc = CopyDocToWorkServer(docid, workunit.WorkStorage_Id);
							// The state becomes open only after the copy succeeds, inside the same
							// transaction scope, so waiters never see open for a half-copied
							// document.
							opendoc.State = OpenDocument.OpenState.open;
							StorageContext.Current.Connection.Update(opendoc);
						}
						else
						{
							if (timeout != null)
							{
								doc.TimeOut = DateTime.UtcNow + timeout.Value;
								WorkServerContext.Current.DocumentSetTimeOut(doc);
							}
						}

						ts.Complete();
						return doc;
					}
				}
			}
			catch (Exception)
			{
				// If we've created an opendocument it could prevent other users from reopening 
				// this document again, so we remove it.
				if (created)
				{
					try
					{
						StorageContext.Current.Connection.Delete(opendoc);
					}
					catch (Exception e2)
					{
						ElmahEx.Log(new Exception("Open Document failed, but was unable to remove OpenDocument again: " + docid, e2));
						// If the cleanup itself fails, that exception is rethrown, not the
						// original one.
						throw;
					}
				}

				// Just rethrow - this way we are sure it's not a partly created document
				throw;
			}
		}

		/// <summary>
		/// Polls storage about every 2 seconds. With a retry count of 10 and a post-increment
		/// check, this gives up after roughly 11 sleeps, about 22 seconds.
		/// </summary>
		protected static OpenDocument WaitForDocumentToOpen(Guid docid, OpenDocument opendoc)
		{
			if (
				opendoc.State == OpenDocument.OpenState.saving ||
				opendoc.State == OpenDocument.OpenState.opening
				)
			{
				// Maybe document is hanging the top - check if there is a allocated Work document
				Document testdoc = Get(docid);
				// A work copy whose timeout has passed while still opening or saving counts as
				// hung. Waiting for it would only burn the whole poll budget.
				if (testdoc != null && testdoc.TimeOut < DateTime.UtcNow)
				{
					throw new DocumentHanging(docid, opendoc.State);
				}
			}

			int waitcount = 0;
			while (opendoc != null && opendoc.State != OpenDocument.OpenState.open)
			{
				if (waitcount++ > WaitForOpenRetryCount)
					throw new TimeoutOpen(null);

				Thread.Sleep(WaitForOpenDelayMs);
				opendoc = StorageContext.Current.Connection.Get<OpenDocument>(docid);
			}

			return opendoc;
		}

		public WorkDbObjectLock GetLock(TimeSpan? duration = null)
		{
			var user = UserLogin.CurrentUser.Id;
			return new WorkDbObjectLock(Document.Id, user);
		}

		#endregion

		/// <summary>
		/// This method opens a document, either by opening an already opendocument, or by opening a document are that is not opened
		/// and then opening that. The returned model.document is guaranteed to exist on the work server due to the transaction scope
		/// so it will be safe to create a documentaction on its Document_Id from the returned document.
		/// </summary>
		/// <returns></returns>
		public static DocumentAction OpenOrConnect(Guid docid, TimeSpan? timeout = null)
		{
			return new DocumentAction(OpenInternalWithRetry(docid, false, timeout));
		}

		/// <summary>
		/// Cache response if there is a current session with access to this user
		/// </summary>
		/// <param name="access">If accesslevel is higher an exception is thrown</param>
		public void CheckSecurity(AccessType access)
		{
			CheckSecurityDoc(Document.Id, access, Document);
		}

		/// <summary>
		/// Cache response if there is a current session with access to this user
		/// </summary>
		/// <param name="access">If accesslevel is higher an exception is thrown</param>
		/// <param name="doc">This parameter can be used to supply the security with additional information
		/// in case of a error. There will be no valid document in session since this method is called before
		/// a document session is created.</param>
		public static void CheckSecurityDoc(Guid docid, AccessType access, Document doc = null)
		{
			AccessType sec = AccessType.None;

			// The key is per document, so one request can check several documents without their
			// cached access mixing.
			string key = "DocAccess" + docid.ToString();
			if (HttpContextFactory.Current != null && HttpContextFactory.Current.Items.Contains(key))
				sec = (AccessType)HttpContextFactory.Current.Items[key];

			// The value cached for the request is only reused when it is above None; None always
			// triggers a fresh lookup.
			if (sec == AccessType.None)
			{
				var user = UserLogin.CurrentUser;
				var docuser = WorkServerContext.Current.GetDocumentUser(docid, user.Id);
				if (docuser == null)
				{
					FileAction fa = new FileAction(docid);
					// Hidden or disabled files deny access even to users who would otherwise have
					// rights.
					if (fa.Hidden || fa.Disabled)
						sec = AccessType.None;
					else
						sec = fa.GetAccessForUser(user.Id);
						
					if (sec == AccessType.None)
						throw new OnlineBase.Security.DBAccess.ViewNotAllowed(doc);

					// Cache it
					docuser = new DocumentUser() { Document_Id = docid, User_Id = user.Id, User_Name = user.Name, User_Email = user.Email, Access = sec };

					try
					{
						WorkServerContext.Current.Connection.Insert(docuser);
					}
					catch (Exception e)
					{
						// This is ok - but it means we have to lookup the permissions to verify sufficient access
						sec = new FileAction(docid).GetAccessForUser(user.Id);
						if (sec == AccessType.None)
							throw new OnlineBase.Security.DBAccess.ViewNotAllowed(doc);
					}
				}
				else
				{
					sec = docuser.Access;
				}
			}

			// Only View is rejected for Update. Any other level is let through unchanged.
			if (access == AccessType.Update && sec == AccessType.View)
				throw new OnlineBase.Security.DBAccess.UpdateNotAllowed(doc);

			// Caches the result for the rest of the request, so later checks in this request skip
			// the database.
			if (HttpContextFactory.Current != null)
				HttpContextFactory.Current.Items[key] = sec;
		}

		/// <summary>
		/// Delete the document, withouth notifying all users.
		/// </summary>
		public void DeleteDocument()
		{
			Log.Debug("Deleting document: " + Document.Id.ToString(), this);
			// Revision history goes first, then part blobs and rows, then the container and
			// document row, so no part outlives its document.
			WorkServerContext.Current.DeleteDocumentRevisionOperations(Document.Id);

			// Delete user and parts in database - delete storage after
			List<DocumentPart> dps = GetDocumentParts().ToList();
			foreach (DocumentPart dp in dps)
			{
				// Only these states have blobs in work storage. Deleted parts have no blob to
				// remove, but their rows are still deleted.
				if (
					dp.State == DocumentPart.StateType.loaded ||
					dp.State == DocumentPart.StateType.newpart ||
					dp.State == DocumentPart.StateType.changed
					)
				{
					StorageAction sa = new StorageAction(GetStorage());
					sa.Delete(new DocumentPartLazyloaded(dp, Document), dp.Revision);
				}

				WorkServerContext.Current.Connection.Delete(dp, null, 300);
			}

			// Delete container and document
			new StorageAction(GetStorage()).DeleteContainer(Document.GetStorageName());
			WorkServerContext.Current.Connection.Delete(Document, null, 300);
			Log.Debug("Delete done: " + Document.Id.ToString(), this);
		}

		/// <summary>
		/// Closes the document - but only if you are allowed to view it. It also removes your presence from the document.
		/// </summary>
		public void CloseDocument()
		{
			CheckSecurity(AccessType.View);
			var user = UserLogin.CurrentUser;

			// Update my presence
			DocumentPresenceAction psaction = new DocumentPresenceAction(Document);
			psaction.Disconnect(user.Id);
		}

		/// <summary>
		/// Re-checks after the delay and reschedules itself until RemoveInactiveUsers removes
		/// someone or the document is gone.
		/// </summary>
		protected static void DoDelayedCloseCheck(Guid docid, DbUser user, int delayedcheckms = 10000)
		{
			Task.Delay(delayedcheckms).ContinueWith((x) => {
				// We want to start fresh
				using (new DbResetScope())
				using (new UserLogin.Scope(user))
				{
					DocumentPresenceAction psaction = DocumentPresenceAction.Open(docid, true);
					if (psaction != null)
					{
						bool removed = psaction.RemoveInactiveUsers();
						if (removed == false && psaction.Document != null)
						{
							// Close not removed any users - this probably means that not enough time has passed, 
							// and that a new close check is needed.
							int newdelayedms = (int)(psaction.Document.TimeOut - DateTime.UtcNow).TotalMilliseconds;
							if (newdelayedms < 0)
							{
								// Something is probably hanging - still we will check again later
								newdelayedms = 1000;
							}

							DoDelayedCloseCheck(docid, user, newdelayedms);
						}
					}
				}

				return true;
			});
		}

		/// <summary>
		/// When a document is closed, all other clients are notified about the fact, and the first client
		/// that responds also saves the document. This method checks if there is no users after some period of time. If so
		/// the document is saved and closed.
		/// </summary>
		/// <param name="docid"></param>
		public static void DoDelayedInactiveCheck(Guid docid, int delayedcheckms = 10000)
		{
			// Wait for the user to close the document on his session, and possibly save it
			Document doc = Get(docid);
			if (doc == null)
				return;

			var user = UserAction.Get(doc.ModifyByUserId);

			DoDelayedCloseCheck(docid, user, delayedcheckms);
		}

		protected static void DoDelayedCopybackCheck(Guid docid, DbUser user, int delayedcheckms = 10000)
		{
			// Saves back only when no user has been inactive for 3 days; removing users is left to
			// that path.
			Task.Delay(delayedcheckms).ContinueWith((x) =>
			{
				// We want to start fresh
				using (new DbResetScope())
				using (new UserLogin.Scope(user))
				{
					DocumentPresenceAction psaction = DocumentPresenceAction.Open(docid, true);
					if (psaction != null)
					{
						bool removed = psaction.RemoveInactiveUsers(TimeSpan.FromDays(3));		// Remove users, even if they have been inactive for 3 days
						if (removed == false && psaction.Document != null)
							psaction.SaveDocument();
					}
				}

				return true;

			});
		}

		/// <summary>
		/// Overwrites document in the storage, but the document remains open and perhaps locked for editing.
		/// </summary>
		public void SaveDocument()
		{
			Log.Debug("Saving document: " + Document.Id.ToString(), this);
			// Without a logged-in user, a random id still gives the locks a unique owner.
			Guid user = Guid.NewGuid();
			if (UserLogin.CurrentUser != null)
				user = UserLogin.CurrentUser.Id;

			using (new StorageDbObjectLock(Document.Id, user, TimeSpan.FromMinutes(5)))		// Lock the document from being deleted by another user
			{
				OpenDocument opendoc = StorageContext.Current.Connection.Get<OpenDocument>(Document.Id);		// lock id
				if (opendoc == null)
					return;

				// An opening or saving state means another operation is mid-flight or stuck.
				// Throwing keeps two saves from copying at once.
				switch (opendoc.State)
				{
					case OpenDocument.OpenState.opening:
						throw new DocumentHangingOpening(opendoc.File_Id);
					case OpenDocument.OpenState.saving:
						throw new DocumentHangingSaving(opendoc.File_Id);
					default:
						// Indicate that we are saving - this way concurrent open requests will be delayed.
						opendoc.State = OpenDocument.OpenState.saving;
						StorageContext.Current.Connection.Update(opendoc);
						try
						{
							File file = FileAction.Get(Document.Id);
							using (new WorkDbObjectLock(Document.Id, user, TimeSpan.FromMinutes(5)))
							{
								try
								{
									CopyDocPartsToStorage(file);
									StorageContext.Current.UpdateFileSize(file.Id);
								}
								catch (Exception e)
								{
									throw new Exception("Copy back of work document failed: " + Document.Id + "\n" + e.Message, e);
								}
							}
						}
						finally
						{
							// The finally block restores open even when the copy fails, or the
							// document would look hung to every later open.
							if (opendoc != null)
							{
								// Indicate that we're done saving
								opendoc.State = OpenDocument.OpenState.open;
								StorageContext.Current.Connection.Update(opendoc);
							}
						}

						break;
				}
			}

			Log.Debug("Done saving document: " + Document.Id.ToString(), this);
		}

		/// <summary>
		/// Copy document parts to storage
		/// </summary>
		private void CopyDocPartsToStorage(File file)
		{
			// The list is captured once so both transactions below act on the same part states,
			// even if parts change in between.
			List<DocumentPart> parts = this.GetDocumentParts().ToList();

			using (StorageTransactionScope sts = new StorageTransactionScope())
			{
				foreach (DocumentPart dp in parts)
				{
					switch (dp.State)
					{
						case DocumentPart.StateType.newpart:
						case DocumentPart.StateType.changed:
							// A new part still at revision 0 has never received content, so there
							// is nothing to copy and it is skipped.
							if (dp.Revision != 0 || dp.State != DocumentPart.StateType.newpart)
							{
								var partaction = new PartAction(dp.Id);
								if (!partaction.PartExist())
								{
									// Create new parts must have a specific id, because all clients will have a temp part until
									// the file is saved.
									new FileAction(file).CreatePart(dp.Name, dp.PartType == PartType.Bin, dp.Id);
								}

								using (var stream = partaction.GetWriteStream())
								{
									try
									{
										using (var fromStream = new DocumentPartAction(dp).GetReadStream())
										{
											fromStream.CopyTo(stream);
										}
									}
									catch (Exception e)
									{
										Log.Error("Could not find blob for part " + dp.Id.ToString() + ", revision=" + dp.Revision + ", when copying doc " + Document.Id.ToString() + " back to storage. " + e.Message);
										ElmahEx.Log(e);
										throw;
									}
								}
								break;
							}
							break;
						case DocumentPart.StateType.deleted:
							new FileAction(file).DeletePart(dp.Name);
							break;
					}
				}

				sts.Complete();
			}

			// Update workserver - mark document as clean - all parts has been saved
			using (var ts = new WorkTransactionScope())
			{
				foreach (DocumentPart dp in parts)
				{
					switch (dp.State)
					{
						case DocumentPart.StateType.newpart:
						case DocumentPart.StateType.changed:
							WorkServerContext.Current.UpdateDocumentPartState(dp.Id, DocumentPart.StateType.loaded);
							break;
						case DocumentPart.StateType.deleted:
							WorkServerContext.Current.Connection.Delete(dp, null, 300);
							break;
					}
				}

				// SavedRevision records the revision now persisted in storage.
				Document.SavedRevision = Document.Revision;
				WorkServerContext.Current.Connection.Update(Document);
				ts.Complete();
			}
		}

		/// <summary>
		/// Closes the document - this action is only performed from within, or spawned from a http request.
		/// </summary>
		protected void DoCloseDocument()
		{
			Log.Debug("DoCloseDocument: " + Document.Id.ToString(), this);
			DbUser user = UserAction.Get(Document.ModifyByUserId);
			// Saving is done as the last modifier when that user still has update rights,
			// otherwise as the owner.
			if (user == null || new FileAction(Document.Id).GetAccessForUser(user.Id) != AccessType.Update)
				user = UserAction.Get(Document.Owner);
			using (new UserLogin.Scope(user))
			{
				try
				{
					// A document still opening has nothing to save, so closing goes on; other save
					// failures abort the close.
					SaveDocument();
				}
				catch (DocumentHangingOpening)
				{
				}
				var gid = Guid.NewGuid();

				// The storage row is removed before the work copy, so new opens start a fresh copy
				// rather than joining the one being deleted.
				using (new StorageDbObjectLock(Document.Id, gid, TimeSpan.FromMinutes(5)))		// Lock the document from being deleted by another user
				{
					OpenDocument odoc = StorageContext.Current.Connection.Get<OpenDocument>(Document.Id);
					if (odoc != null)
					{
						OpenDocumentCache.Instance.RemoveOpenDocument(odoc.File_Id);
						StorageContext.Current.Connection.Delete(odoc);
					}
				}

				using (new WorkDbObjectLock(Document.Id, gid, TimeSpan.FromMinutes(5)))
				{
					// SQL errors are retried up to three times. Any other error is logged and
					// rethrown, since the storage row is already gone.
					for (int i = 0; i < 3; i++)
					{
						try
						{
							DeleteDocument();
							break;
						}
						catch (System.Data.SqlClient.SqlException)
						{ }
						catch (Exception e)
						{
							// Technically we now have deleted a open document, and in the document, and we have to do something here
							ElmahEx.Log(new Exception("Work document failed delete - document hanging: " + Document.Id, e));
							throw;
						}
					}
				}
				// This instance is no longer usable after close.
				Document = null;
			}
		}

		/// <summary>
		/// Get all the changes since the start revision revision
		/// </summary>
		public JSONNotify GetChanges(int revision, Guid userid)
		{
			CheckSecurity(AccessType.View);
			JSONNotify notify = new JSONNotify();
			notify.Id = this.Document.Id;
			notify.Revision = this.Document.Revision;

			// Get user presense:
			IEnumerable<Presence> presences = WorkServerContext.Current.GetDocumentUserPresence(this.Document.Id);
			// Users whose presence is older than 60 seconds are left out of the online list.
			DateTime limit = DateTime.UtcNow - TimeSpan.FromSeconds(60);
			foreach (Presence presence in presences)
			{
				if (presence.TimeOut < limit)
					continue;

				JSONUserStatus user = new JSONUserStatus();
				user.Id = presence.UserId;
				user.DisplayName = presence.UserDisplayName;
				user.EMail = presence.UserEmail;
				user.Status = JSONUserStatus.UserStatus.online;
				user.Platform = presence.Platform;
				notify.Users.Add(user);
			}

			IEnumerable<RevisionOperation> rowcoll = WorkServerContext.Current.GetDocumentRevisionOperations(this.Document.Id, revision);

			// The operations query above already used the raw revision; clamping only affects the
			// gap check.
			if (revision < 1) revision = 1;

			// Check for revision gap (reload needed)
			if (revision < this.Document.Revision)
			{
				int firstrev = 0;

				if (rowcoll.Count() > 0)
					firstrev = rowcoll.First().Revision;

				// The oldest kept operation is newer than the client's revision, so the missing
				// steps cannot be replayed and the client must reload. For example, a client at
				// revision 3 with history starting at 5 is rejected.
				if (firstrev > revision)
					throw new RevisionGapException("Revision gab - reload needed. oldrev=" + firstrev + ", newrev=" + revision);
			}

			foreach (RevisionOperation ro in rowcoll)
			{
				// The client already applied its own operations, so only other users' operations
				// are sent, though they still advance the revision.
				if (ro.UserId != userid)
					notify.PartsXml.Add(ro.Operations);

				// The reported revision is one past the newest operation, matching the revision a
				// client should send next.
				if (ro.Revision + 1 > notify.Revision)
					notify.Revision = ro.Revision + 1;
			}

			return notify;
		}

		/// <summary>
		/// Get all changes, but wait for changes if no changes exist
		/// </summary>
		public JSONNotify WaitAndGetChanges(int revision, string connectionid, Guid userid)
		{
			CheckSecurity(AccessType.View);
			// A client ahead of the server means the work copy was recreated from storage, with
			// revisions starting at 1 again.
			if (revision > this.Document.Revision)
				throw new HttpException(412, "Document revision mismatch - document was reloaded on server");

			// Blocks only when the client is up to date; a client that is behind gets its changes
			// at once.
			if (revision == this.Document.Revision)
				NotifyPool.Instance.WaitEvent(connectionid);

			return GetChanges(revision, userid);
		}

		public JSONDocument PostXMLChanges(Stream stream)
		{
			Log.Debug("PostXmlChanges document:" + Document.Id.ToString(), Document);
			CheckSecurity(AccessType.Update);

			XmlDocument xdoc = new XmlDocument();
			MemoryStream body = new MemoryStream();
			try
			{
				stream.CopyTo(body);
				body.Position = 0;
				xdoc.XmlResolver = null;
				xdoc.Load(body);
			}
			catch (XmlException e)
			{
				Log.Debug("PostXmlChanges (1), " + e.Message, Document);

				// A blank body reports a missing root element; this is treated as a no-op post
				// rather than an error. Any other parse error is rethrown.
				if (e.HResult == XmlExceptionRootElementMissing && ConvertToFlatXml.IsBlank(body))
					return GetJsonDocument();		// Empty post file - just return

				throw;
			}

			Guid userid = UserLogin.CurrentUser.Id;

			try
			{
				using (new WorkDbObjectLock(Document.Id, userid))			// Just a wrapper for locking code
				{
					using (var ts = new WorkTransactionScope())
					{
						XmlNode docroot = xdoc.DocumentElement;
						if (docroot == null)
							throw new Exception("No root in xml");

						// The revision attribute is optional; when present it must equal the
						// current document revision or the whole post is rejected.
						if (docroot.Attributes.GetNamedItem("revision") != null && int.Parse(docroot.Attributes.GetNamedItem("revision").Value) != Document.Revision)
							throw new HttpException(412, "Document revision mismatch");

						XmlNodeList xmlpartnodes = docroot.SelectNodes("part");
						if (xmlpartnodes == null)
							throw new Exception("No partnodes in xml");

						// Process parts
						foreach (XmlNode partnode in xmlpartnodes)
						{
							// Each part's revision operation is stored at the current document
							// revision, before IncDocRevision moves it on.
							string partxml = ProcessPartNode(partnode);
							AddRevisionOperation(partxml);
						}

						// Update the document - and register the new revision
						IncDocRevision();

						ts.Complete();
					}
				}
			}
			catch (Exception e)
			{
				Log.Error("PostXmlChanges (2) (openDate=" + Document.OpenDate.ToString("MM/dd-yyyy HH:mm") + "), " + e.Message, Document);
				// Pending parts uploaded by this user are discarded so a failed post leaves no
				// orphaned blobs.
				RollbackPendingChanges();
				throw;
			}

			// Notify other users
			NotifyOtherUsers();

			return GetJsonDocument();
		}

		/// <summary>
		/// Notify all users about the new revision
		/// </summary>
		protected void NotifyOtherUsers()
		{
			IHubContext hubContext = GlobalHost.ConnectionManager.GetHubContext<DocumentHub>();
			hubContext.Clients.Group(this.Document.Id.ToString()).Notify(this.Document.Id, this.Document.Revision, UserLogin.CurrentUser.Id);

			NotifyOtherLongpollingUsersOnThisServer();

			// Notify all users that is working on other servers. Notify servers containing longpollers
			IEnumerable<Presence> servers = WorkServerContext.Current.GetLongPollersOnOtherServers(this.Document.Id, ServerId);
			// Other servers are reached through the ServerHub connection ids stored in presence
			// rows.
			if (servers.Count() == 0)
				return;

			var contextServer = GlobalHost.ConnectionManager.GetHubContext<ServerHub>();
			List<string> connectionIdServers = new List<string>();
			foreach (var server in servers)
			{
				connectionIdServers.Add(server.Server);
			}

			contextServer.Clients.Clients(connectionIdServers).DocumentChanged(this.Document.Id);
		}

		protected string PostSendRequest2(string url, string verb = "GET")
		{
			HttpWebRequest wreq = (HttpWebRequest)HttpWebRequest.Create(url);
			wreq.Method = verb;
			wreq.ContentLength = 0;

			using (HttpWebResponse wres = (HttpWebResponse)wreq.GetResponse())
			using (Stream wstr = wres.GetResponseStream())
			{
				return new StreamReader(wstr).ReadToEnd();
			}
		}

		protected async Task<string> PostSendRequestAsync(string url, string verb = "GET")
		{
			HttpWebRequest wreq = (HttpWebRequest)HttpWebRequest.Create(url);
			wreq.Method = verb;
			wreq.ContentLength = 0;

			using (HttpWebResponse response = (HttpWebResponse) await wreq.GetResponseAsync())
			using (Stream resStream = response.GetResponseStream())
			{
				return await new StreamReader(resStream).ReadToEndAsync();
			}
		}

		public void NotifyOtherLongpollingUsersOnThisServer()
		{
			// Then notify all javascript users that is working on this server
			IEnumerable<Presence> connids = WorkServerContext.Current.GetLongPollersOnServer(this.Document.Id, ServerId);
			foreach (Presence connid in connids)
			{
				NotifyPool.Instance.FireEvent(connid.ConnectionId);
			}
		}

		/// <summary>
		/// Update document with changes, and return a combined result
		/// </summary>
		protected string ProcessPartNode(XmlNode partnode)
		{
			// -----------------------
			//  Extract write meta
			// -----------------------
			XmlNode revisionnode = partnode.Attributes.GetNamedItem("revision");
			int requestrevision = int.Parse(revisionnode.Value);

			string partname = partnode.Attributes.GetNamedItem("name").Value;
			string operation = partnode.Attributes.GetNamedItem("operation").Value;

			// -----------------------------
			// Get document part information
			// -----------------------------
			DocumentPart dp = WorkServerContext.Current.GetDocumentPartByName(Document.Id, partname);
			if (dp == null)
				throw new System.NullReferenceException("Part '" + partname + "' does not exist");

			DocumentPartLazyloaded part = new DocumentPartLazyloaded(dp, Document);

			DocumentPartAction dpaction = new DocumentPartAction(part);

			// ---------------------------------------------
			//  Check if part should be recreated from deletion
			// ---------------------------------------------
			if (part.State == DocumentPart.StateType.deleted && operation == "applypending")
			{
				part.Revision = 0;
				part.State = DocumentPart.StateType.changed;
			}
			else
			{
				// ---------------------
				// Check revision
				// ---------------------
				dpaction.LazyLoad();
			}

			if (requestrevision != part.Revision)
			{
				// We do a weird instance here - when we just create the document, we want to open the document two times, but it does not
				// work to use the cache. Instead we do it once, and the clientside javascript wont increment its document.Revision before
				// it has reloaded the document. This way we don't have to do anything and it works just funky.
				if (part.Revision == 1 && requestrevision > 1)
					throw new OnlineBase.HttpExceptionEx(412, "Document just opened", OnlineBase.HttpExceptionEx.ExceptionIdEnum.DocumentJustOpenend);

				throw new HttpException(412, "Part revision mismatch (" + partname + ") serverrev=" + part.Revision + ", clientrev=" + requestrevision);
			}
			

			// ---------------------
			//  Process part change
			// ---------------------
			switch (operation)
			{
				case "applypending":
					part.Revision++;
					part.SetChanged();
					// The part node is rewritten to change so other clients replay it as an
					// ordinary change.
					dpaction.ApplyPendingPart();
					WorkServerContext.Current.Connection.Update((DocumentPart)part);
					partnode.Attributes.GetNamedItem("operation").Value = "change";
					break;
				case "change":
					string duplicates = "";
					var elementnodes = partnode.SelectNodes("element");

					if (elementnodes != null)
						foreach (XmlNode elementnode in elementnodes)
						{
							try
							{
								ProcessElementNode(part, elementnode);
							}
							catch (DuplicateElement e)
							{
								duplicates += elementnode.OuterXml;
							}
						}

					part.Revision++;
					part.SetChanged();
					// XmlDocumentRevision is set only on the first change and then kept.
					if (part.XmlDocumentRevision == 0)
						part.XmlDocumentRevision = Document.Revision;		// If this is the first time the part is saved, we assume that we are opening a document and intruducing the first version of a part in the database. We don't increment next time.
					WorkServerContext.Current.Connection.Update((DocumentPart)part);
					if (duplicates != "")
					{
						string msg = "Duplicate element ids (trying to create new object that already exist): ";
						msg += "Document=" + part.Document_Id + " part=" + part.Name;
						msg += " " + duplicates;
						ElmahEx.Log(new Exception(msg));
					}

					break;
				default:
					throw new System.Web.HttpException(409, "Only xml part changes are allowed in POST");
			}

			// The echoed XML carries the new part revision, so clients replaying it end up at the
			// server's revision.
			revisionnode.Value = part.Revision.ToString();
			return partnode.OuterXml;
		}

		protected void ProcessElementNode(DocumentPart docpart, XmlNode elementnode)
		{
			string id = elementnode.GetId();
			string operation = elementnode.Attributes.GetNamedItem("operation").Value;
			string xml = elementnode.InnerXml;
		}

		protected void AddRevisionOperation(string xml)
		{
			RevisionOperation ro = new RevisionOperation();
			ro.Document_Id = Document.Id;
			ro.RevTime = DateTime.UtcNow;
			// Uses the revision before the increment, so GetChanges can tell which revision each
			// operation produced.
			ro.Revision = Document.Revision;
			ro.Operations = xml;
			ro.UserId = UserLogin.CurrentUser.Id;
			WorkServerContext.Current.Connection.Insert(ro);
		}

		public void RollbackPendingChanges(Guid? userId = null)
		{
			if (!userId.HasValue)
				userId = UserLogin.CurrentUser.Id;

			IEnumerable<PendingPart> pps = WorkServerContext.Current.GetPendingPartsForUser(Document.Id, userId.Value);

			if (pps.Count() == 0)
				return;

			// Delete pending parts
			StorageAction sa = new StorageAction(new DocumentAction(Document).GetStorage());
			foreach (PendingPart pp in pps)
			{
				sa.Delete(pp, pp.Revision);
				WorkServerContext.Current.DeletePendingPart(pp.Document_Id, pp.Part_Id);
			}
		}

		public void IncDocRevision()
		{
			CheckSecurity(AccessType.Update);
			WorkServerContext.Current.DocumentIncRevision(this.Document.Id);
			this.Document.Revision++;
		}

		public void ClearDocumentUsers()
		{
			if (Document == null)
				return;

			WorkServerContext.Current.DeleteDocumentUsers(Document.Id);
		}

		protected static Document CopyDocToWorkServer(Guid docid, Guid workstoregeid)
		{
			// Create Work document
			Guid user = UserLogin.CurrentUser.Id;
			Document doc = new Document();
			doc.Id = docid;
			// The timeout makes a copy stuck in opening detectable as hanging after one minute.
			doc.TimeOut = DateTime.UtcNow + DefaultDocumentTimeout;
			doc.Revision = 1;

			Log.Debug("Copy Document to work server: " + docid, doc);
			FileLazyLoaded file = new FileLazyLoaded(FileAction.Get(docid));
			var access = file.GetAccess();

			if (access == AccessType.None)
				throw new OnlineBase.Security.DBAccess.ViewNotAllowed(file);

			if (file.Binary)
				throw new TryingToOpenBinaryAsDocument();

			using (new StorageDbObjectLock(file.Id, Guid.NewGuid(), TimeSpan.FromMinutes(5)))  // Lock the document
			{
				doc.Name = file.Name;
				doc.Owner = file.User_Id;
				doc.Storage_Id = workstoregeid;
				doc.ModifyDate = file.ModifyDate;
				doc.ModifyByUserId = file.ModifyByUserId;
				WorkServerContext.Current.Connection.Insert(doc);
				// Any operations left from an earlier work copy are cleared so GetChanges does not
				// replay them on the new copy.
				WorkServerContext.Current.DeleteDocumentRevisionOperations(docid);

				// Parts
				foreach (Part p in file.Parts)
				{
					DocumentPart dp = new DocumentPart();
					dp.Id = p.Id;
					dp.Name = p.Name;
					dp.Document_Id = doc.Id;
					dp.PartType = p.PartType;
					// All parts start at revision 1, the same as the document; the just-opened
					// check in ProcessPartNode relies on this.
					dp.Revision = 1;
					dp.Size = p.Size;
					dp.BlobName = Guid.NewGuid().ToString();
					WorkServerContext.Current.Connection.Insert(dp);
				}

                // Users - this will be used to see if this document exists in the cache
			    FileSharingAction fsa = new FileSharingAction(file);
                foreach (JSONAccessDescriptor descriptor in fsa.GetUsersWithAccess())
			    {
					// Only individual users are cached; group members are resolved by
					// CheckSecurityDoc on first access.
					if (descriptor.Group)
						continue;

			        DocumentUser du = new DocumentUser();

					du.Document_Id = docid;
					du.User_Id = descriptor.UserId.Value;
					du.User_Email = descriptor.Email;
					du.User_Name = descriptor.Name;
					du.Access = descriptor.Access;

					try
					{
						WorkServerContext.Current.Connection.Insert(du);
					}
					catch
					{
						Log.Debug("Failed to add document user: " + descriptor.UserId, doc);
					}
				}
			}

			return doc;
		}

		#region DocumentPartAction

		public void Rename(string newname)
		{
			this.Document.Name = newname;
			WorkServerContext.Current.Connection.Update(this.Document);
		}

		public Storage GetStorage()
		{
			if (_Storage == null)
				_Storage = StorageCache.Instance.GetWorkStorage(Document.Storage_Id);

			return _Storage;
		}

		public static bool SpaceForFile(long fileSize)
		{
			// Quota is stored in megabytes; for example, 10 MB gives 10485760 bytes.
			long maxspace = UserLogin.CurrentUser.Storage * (1024L * 1024);
			long actual = FileAction.UsedStorage(UserLogin.CurrentUser.Id);

			return maxspace >= fileSize + actual;
		}

		#region parts

		public Guid CreateNewPart(string name, PartType parttype = PartType.Bin)
		{
			CheckSecurity(AccessType.Update);

			using (var ld = new WorkDbObjectLock(this.Document.Id))
			{
				Trace.WriteLine("in:" + this.Document.Id + ", " + name);
				DocumentPart dp = new DocumentPart();
				dp.Document_Id = this.Document.Id;
				dp.Name = name;
				dp.State = DocumentPart.StateType.newpart;
				dp.PartType = parttype;
				WorkServerContext.Current.Connection.Insert(dp);

				var revisionenode = new XElement("part",
					new XAttribute("name", name),
					new XAttribute("revision", 0),
					new XAttribute("operation", "new"),
					new XAttribute("type", parttype == PartType.Bin ? "bin" : "xml"));

				AddRevisionOperation(revisionenode.ToString());
				IncDocRevision();
				Trace.WriteLine("out:" + this.Document.Id + ", " + name);
				return dp.Id;
			}
		}

		public IEnumerable<DocumentPart> GetDocumentParts()
		{
			return WorkServerContext.Current.GetDocumentParts(this.Document.Id);
		}

		public DocumentPart GetPart(string partname)
		{
			return WorkServerContext.Current.GetDocumentPartByName(this.Document.Id, partname);
		}

		public Guid? GetPartIdByName(string partname)
		{
			var docpart = GetPart(partname);
			if (docpart == null)
				return null;

			return docpart.Id;
		}

		#endregion

		#region Exceptions

		/// <summary>
		/// Thrown as HTTP 412 so the client sees a precondition failure rather than a server error.
		/// </summary>
		public class AlreaddyConnectWithOtherClient : HttpException
		{
			public AlreaddyConnectWithOtherClient()
				: base(412, "Already connected with another client")
			{

			}
		}

		public class RetryOpen : Exception
		{ }

		public class TimeoutOpen : Exception
		{
			public TimeoutOpen(Exception e = null) : base("", e)
			{ }
		}

		public class DuplicateElement : Exception
		{ }

		public class ClientDisconnect : Exception
		{ }

		public class TryingToOpenBinaryAsDocument : Exception
		{  }

		public class DocumentHanging : Exception
		{
			public DocumentHanging(Guid docid, OpenDocument.OpenState state)
				: base("Document hanging: " + docid + ", state=" + state.ToString())
			{ }
		}

		public class DocumentHangingSaving : DocumentHanging
		{
			public DocumentHangingSaving(Guid docid)
				: base(docid, OpenDocument.OpenState.saving)
			{ }
		}

		public class DocumentHangingOpening : DocumentHanging
		{
			public DocumentHangingOpening(Guid docid) : base(docid, OpenDocument.OpenState.opening)
			{ }
		}

		#endregion
	}

		#endregion
}
