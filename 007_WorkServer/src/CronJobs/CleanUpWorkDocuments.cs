/*
 * Provides the daily cleanup steps that region-specific cron jobs run against a list of work units
 * and their open-document records. Each step points the shared WorkServerContext at one work
 * unit's database by resetting the connection and setting its connection string, so every
 * WorkServerContext call after that reads that work unit until the next switch.
 * CleanInactiveDocuments saves or removes documents by their state and activity.
 * CleanDanglingDocuments deletes work documents that no OpenDocument row refers to, and then
 * dangling revisions. CleanStorage deletes storage containers that no remaining document names.
 * Both subclasses call the steps in that order, so containers of documents deleted earlier are
 * already unreferenced when CleanStorage runs.
 */
using PelviLin.CronJob;
using OnlineBase;
using StorageBase.Db.Action;
using StorageBase.Db.Cache;
using StorageBase.Db.LazyLoad;
using StorageBase.Db.Model;
using ALTALIXBase;
using System;
using System.Collections.Generic;
using System.Linq;
using WorkServer.Db;
using WorkServer.Db.Action;
using WorkServer.Db.Model;
using LicenseBase.Db.Action;
using LicenseBase.Db.Model;
using StorageBase.Db;
using DapperExtensions;

namespace WorkServer.CronJobs
{
    abstract class CleanUpWorkDocuments : PelviLin.CronJob.CronJob
    {
        /// <summary>
        /// Schedules the job with a one-day interval and a start time at hour utcHour, minute zero;
        /// utcHour outside 0–23 makes the DateTime constructor throw.
        /// </summary>
        public CleanUpWorkDocuments(string name, int utcHour) : base(name, new TimeSpan(1,0,0,0), new DateTime(2015,1,1,utcHour,0,0))
        {
            
        }

        /// <summary>
        /// A document counts as dangling only when no OpenDocument row in the storage database has
        /// a File_Id equal to its Id. It is logged, reported through OnException rather than
        /// thrown, and deleted, and the loop goes on.
        /// </summary>
        protected void CleanDanglingDocuments(List<StorageBase.Db.Model.WorkUnit> workunits)
        {

            Log.Debug("CleanDanglingDocuments", this);
            foreach (StorageBase.Db.Model.WorkUnit w in workunits)
            {
                // Reset comes before the new connection string, and every WorkServerContext call
                // in this iteration depends on that order.
                WorkServerContext.ResetConnection();
                WorkServerContext.ConnectionString = w.WorkDBConnection;

                foreach (WorkServer.Db.Model.Document doc in WorkServerContext.Current.Connection.GetList<WorkServer.Db.Model.Document>())
                {
                    // GetList fetches every OpenDocument row again for each document, and the
                    // Where filter runs in memory.
                    if (StorageContext.Current.Connection.GetList<StorageBase.Db.Model.OpenDocument>().Where(x => x.File_Id == doc.Id).FirstOrDefault() == null)
                    {


                        Log.Warn("Document without OpenDocument - dangling document, Docid = " + doc.Id, this);
                        CronJobManagerBase.GetInstance().OnException(new Exception("Document without OpenDocument - dangling document, Docid = " + doc.Id), CronJobManagerBase.ExceptionContext.cjexc_ServerTask, this);
                        DocumentAction action = new DocumentAction(doc);
                        action.DeleteDocument();
                        StorageContext.ResetConnection();

                    }

                }

                Log.Debug("Deleting dangling revisions " + w.Id, this);
                // Runs once per work unit, after its document loop, against the same work
                // database.
                WorkServerContext.Current.DeleteDanglingRevisions();
                Log.Debug("Delete dangling revisions done " + w.Id, this);
            }
            Log.Debug("CleanDanglingDocuments done", this);


        }

        /// <summary>
        /// For each work unit, opens a StorageAction on its work storage and deletes every
        /// container whose name no Document in that work database has as ContainerName. A work unit
        /// whose storage is not found is logged together with the cached storage ids and skipped.
        /// </summary>
        protected void CleanStorage(List<StorageBase.Db.Model.WorkUnit> workunits)
        {
            Log.Debug("CleanStorage", this);
            foreach (StorageBase.Db.Model.WorkUnit w in workunits)
            {
                // Both contexts are reset on every iteration so that StorageAction and the
                // Document query below both use this work unit.
                StorageContext.ResetConnection();
                WorkServerContext.ResetConnection();
                WorkServerContext.ConnectionString = w.WorkDBConnection;
                StorageAction action = new StorageAction(w.WorkStorage_Id, true);
                if (action.Storage == null)
                {
                    // Joins the cached ids with commas for the log; for example, ids a and b give
                    // "a,b".
                    string all = String.Join(",", StorageCache.Instance.GetCacheListIds().Select(x => x.ToString()).ToArray());
                    Log.Error("Could not find workstorage: " + w.WorkStorage_Id + ", storages in cache:" + all);
                    continue;
                }
                var containers = action.GetContainers();
                foreach (string containername in containers)
                {
                    // The Document list is read again for each container, so containers are
                    // compared against the current rows.
                    if (WorkServerContext.Current.Connection.GetList<WorkServer.Db.Model.Document>().Where(x => x.ContainerName == containername).FirstOrDefault() == null)
                    {
                        Log.Debug("Deleting dangling container: " + containername);
                        action.DeleteContainer(containername);

                    }

                }
            }
        }

        /// <summary>
        /// Handles each OpenDocument record in its own try. An exception is reported to the cron
        /// job manager and the next record is processed. Records whose work unit is missing are
        /// skipped, records with no document are deleted, and documents whose owner is missing are
        /// deleted. Documents that have unsaved revisions or have been idle past the cutoff get
        /// inactive users removed, or they are saved.
        /// </summary>
        protected void CleanInactiveDocuments(List<StorageBase.Db.Model.OpenDocument> opendocs)
        {
            Log.Debug("CleanInactiveDocuments", this);
            // The cutoff is computed once for the whole run as now minus 8 days; for example, day
            // 20 at 12:00 UTC gives day 12 at 12:00.
            DateTime old = DateTime.UtcNow - TimeSpan.FromDays(8);
            foreach (StorageBase.Db.Model.OpenDocument p in opendocs)
            {

                try
                {
                    // If the work unit is missing, the record is left untouched and only logged.
                    StorageBase.Db.Model.WorkUnit workunit = StorageContext.Current.Connection.Get<StorageBase.Db.Model.WorkUnit>(p.WorkUnit_Id);
                    if (workunit == null)
                    {
                        Log.Debug("Work unit not found: " + p.WorkUnit_Id, this);
                        continue;
                    }

                    WorkServerContext.ResetConnection();
                    WorkServerContext.ConnectionString = workunit.WorkDBConnection;

                    // Looked up only after the context switch above, so the Id is searched in this
                    // work unit's database.
                    WorkServer.Db.Model.Document document = DocumentAction.Get(p.File_Id);
                    if (document == null)
                    {
                        Log.Debug("OpenDocument with no document - removing OpenDocument: " + p.File_Id, this);
                        StorageContext.Current.Connection.Delete(p);
                        continue;
                    }

                    // With no owner, only the document is deleted in this branch; the OpenDocument
                    // row p is not deleted here.
                    DbUser user = UserAction.Get(document.Owner);
                    if (user == null)
                    {
                        Log.Debug("Document owner does not exist - deleting document: " + document.Id, this);
                        DocumentAction documentaction = new DocumentAction(document);
                        documentaction.DeleteDocument();
                        WorkServerContext.ResetConnection();
                        continue;
                    }

                    // The presence work runs as the document's owner until the using block ends.
                    using (var scope = new UserLogin.Scope(user))
                    {
                        try
                        {
                            DocumentPresenceAction action = new DocumentPresenceAction(document.Id);
                            if (action.Document != null)
                            {
                                // lastuse starts at tick zero and ends as the latest of all
                                // presence timeouts and the document's own timeout; for example,
                                // presences at day 3 and day 5 and a document timeout at day 4
                                // give day 5.
                                DateTime lastuse = new DateTime(0);
                                IEnumerable<Presence> presences = WorkServerContext.Current.GetDocumentUserPresence(document.Id);
                                foreach (Presence pres in presences)
                                {
                                    if (pres.TimeOut > lastuse)
                                    {
                                        lastuse = pres.TimeOut;
                                    }
                                }
                                if (action.Document.TimeOut > lastuse)
                                {
                                    lastuse = action.Document.TimeOut;
                                }

                                // Acts on unsaved work (for example SavedRevision 41 < Revision
                                // 42) or on idleness. Users inactive for 3 days are removed, and
                                // if that reports false while the document is still loaded, the
                                // document is saved.
                                if ((action.Document.SavedRevision < action.Document.Revision) || (lastuse < old))
                                {
                                    bool removed = action.RemoveInactiveUsers(TimeSpan.FromDays(3));
                                    if(!removed && action.Document != null)
                                    {
                                        action.SaveDocument();
                                    }
                                }
                            }
                            else
                            {
                                // The presence action found no document, so only the storage
                                // record is dropped.
                                StorageContext.Current.Connection.Delete(p);
                            }

                        }
                        catch (DocumentAction.DocumentHanging ex)
                        {
                            // Deletes both the document and its OpenDocument row, then rethrows to
                            // the outer catch, which reports it; the ResetConnection below is
                            // skipped in that case.
                            Log.Debug("Document hanging - deleting document: " + document.Id, this);
                            DocumentAction documentaction = new DocumentAction(document);
                            documentaction.DeleteDocument();
                            StorageContext.Current.Connection.Delete(p);
                            throw ex;
                        }

                    }
                    WorkServerContext.ResetConnection();
                }
                catch (Exception ex)
                {
                    CronJobManagerBase.GetInstance().OnException(ex, CronJobManagerBase.ExceptionContext.cjexc_ServerTask, this);
                }

            }
        }
    }
}
