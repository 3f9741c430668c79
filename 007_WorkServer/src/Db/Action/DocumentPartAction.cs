/*
 * Serves and changes the stored content of one document part, keeping blob storage, the part's
 * database row and the document's revision history in step. The part row is fetched once through
 * the Part property and cached, and each operation then checks access, writes blobs through
 * StorageAction keyed by part and revision, and saves the row with Dapper. Parts still in the lazy
 * state are copied in from their source on first read. For xml parts, the stored blob can lag
 * behind the document's logged revision operations, and UpdateXmlPart replays those operations
 * into a new blob before the part is read. Writes either replace the content directly or park it
 * as a per-user pending part that ApplyPendingPart later commits.
 */
using Dapper;
using OnlineBase;
using StorageBase.Db.Action;
using StorageBase.Db.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Remoting;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.UI;
using System.Xml;
using System.Xml.Linq;
using WorkServer.Db.LazyLoad;
using WorkServer.Db.Model;
using WorkServer.Db.Transactions;
using WorkServer.JSON;
using DocumentPart = WorkServer.Db.Model.DocumentPart;
using Document = WorkServer.Db.Model.Document;

namespace WorkServer.Db.Action
  {
  public class DocumentPartAction : DocumentAction
    {
    /// <summary>
    /// Cache behind Part, set either by a constructor or on first access.
    /// </summary>
    DocumentPartLazyloaded _DocumentPart;

    protected Guid DocumentPartId;

    /// <summary>
    /// Loads the row for DocumentPartId on first use and wraps it with the current Document. A
    /// missing row returns null and is not cached, so each later access queries again.
    /// </summary>
    protected DocumentPartLazyloaded Part
      {
      get
        {
        if (this._DocumentPart == null)
          {
          DocumentPart data = Get(this.DocumentPartId);
          if (data == null)
            return null;
          this._DocumentPart = new DocumentPartLazyloaded(data, this.Document);
          }
        return this._DocumentPart;
        }
      }

    #region Public part methods

    public static DocumentPart Get(Guid Id)
      {
      return DapperExtensions.DapperExtensions.Get<DocumentPart>(WorkServerContext.Current.Connection, Id);
      }

    public DocumentPart.StateType GetState()
      {
      if (this.Part == null)
        throw new HttpException((int)HttpStatusCode.NotFound, "Part not found");

      return this.Part.State;
      }

    /// <summary>
    /// With no document given, the part row must be loaded first so its Document_Id can be used to
    /// fetch the owning document. A missing part fails here with 404.
    /// </summary>
    public DocumentPartAction(Guid id, Document doc = null)
    : base(doc)
      {
      this.DocumentPartId = id;
      if (doc == null)
        {
        if (this.Part == null)
          throw new HttpException((int)HttpStatusCode.NotFound, "Part not found");

        this.Document = DocumentAction.Get(this.Part.Document_Id);
        }
      }

    public DocumentPartAction(DocumentPart DocumentPart, Document doc = null)
    : base(doc)
      {
      this._DocumentPart = new DocumentPartLazyloaded(DocumentPart,doc);
      this.DocumentPartId = DocumentPart.Id;
      if (doc == null)
        {
        //get the document from the document part
        this.Document = DocumentAction.Get(DocumentPart.Document_Id);
        }
      }

    /// <summary>
    /// The wrapper already carries its document, so nothing is queried here.
    /// </summary>
    public DocumentPartAction(DocumentPartLazyloaded DocumentPart)
      : base(DocumentPart.Document)
      {
      this._DocumentPart = DocumentPart;
      this.DocumentPartId = DocumentPart.Id;
      }

    /// <summary>
    /// Marks the part deleted rather than removing the row, and logs a delete operation in the
    /// document history. Both happen inside one transaction scope together with the revision
    /// increment.
    /// </summary>
    public void DeletePart()
      {
      this.CheckSecurity(AccessType.Write);

      using (WorkTransactionScope scope = new WorkTransactionScope(true))
        {
        // Name and revision are captured before the storage delete and state change so that the
        // logged operation describes the removed revision.
        string SaveName     = this.Part.Name;
        int    SaveRevision = this.Part.Revision;

        StorageAction storageAction = new StorageAction(GetStorage());
        storageAction.Delete(this.Part, this.Part.Revision);

        //write back to database
        this.Part.State = DocumentPart.StateType.deleted;
        DapperExtensions.DapperExtensions.Update<DocumentPart>(WorkServerContext.Current.Connection, this.Part);

        // Produces a single element such as <part name="a" revision="3" operation="delete" />.
        // UpdateXmlPart skips it, because it only replays "change" operations.
        string operations = new XElement("part",
          new XAttribute("name", SaveName),
          new XAttribute("revision", SaveRevision),
          new XAttribute("operation", "delete"))
          .ToString();

        this.AddRevisionOperation(operations);

        //increment document revision
        this.IncDocRevision();

        //complete the transaction
        scope.Complete();
        }
      }

    /// <summary>
    /// Readers always get current content: a lazy part is copied in first, and a stale xml part is
    /// rebuilt, before the blob at the current revision is opened.
    /// </summary>
    public Stream GetReadStream()
      {

      this.CheckSecurity(AccessType.Read);

      using (WorkTransactionScope scope = new WorkTransactionScope(true))
        {
        this.LazyLoad();
        this.UpdateXmlPart();
        scope.Complete();
        }

      StorageAction storageaction = new StorageAction(GetStorage());
      return storageaction.Read(this.Part, this.Part.Revision);
      }


    /// <summary>
    /// Streams the part to the caller. A lazy part is copied from its source into storage and sent
    /// to the caller in the same pass, so the content is read only once.
    /// </summary>
    public async Task CopyToStreamAsync(Stream stream)
      {
      this.CheckSecurity(AccessType.Read);

      //do lazyload of part
      if (this.Part.State == DocumentPart.StateType.lazy)
        {
        //copy file from source to the workunit
        using (Stream writestream = new StorageAction(GetStorage()).Write(this.Part, this.Part.Revision))
          {
          // Uses two buffers so the next read runs while the previous chunk is written to both
          // storage and output. For a 2500 byte source this gives reads of 1024, 1024 and 452
          // bytes, followed by 0, which ends the loop.
          using (Stream readstream = new PartAction(Part.Id).GetReadStream())
            {
            byte[] buffer = new byte[1024];
            byte[] buffer2 = new byte[1024];

            Task<int> read = readstream.ReadAsync(buffer, 0, buffer.Length);
            while (true)
              {
              int count1 = await read;
              if (count1 == 0) //read finished
                break;

              Task<int> read2 = readstream.ReadAsync(buffer2, 0, buffer2.Length);

              Task atfile = writestream.WriteAsync(buffer, 0, count1);
              Task writetooutput = stream.WriteAsync(buffer, 0, count1);
              await atfile;
              await writetooutput;

              int count2 = await read2;
              if (count2 == 0) //read finished
                break;

              read = readstream.ReadAsync(buffer, 0, buffer.Length);

              Task atfile2 = writestream.WriteAsync(buffer2, 0, count2);
              Task writetooutput2 = stream.WriteAsync(buffer2, 0, count2);
              await atfile2;
              await writetooutput2;
              }

            }
          }

        // These values match what LazyLoad sets, so the copied content counts as revision 1 with
        // an up-to-date xml form.
        this.Part.Revision = 1;
        this.Part.XmlRevision = 1;
        this.Part.XmlDocumentRevision = 0;
        this.Part.State = DocumentPart.StateType.loaded;
        DapperExtensions.DapperExtensions.Update<DocumentPart>(WorkServerContext.Current.Connection, this.Part);
        return;
        }
      else
        {
        // A loaded part may still need its xml replay before it is read. The scope commits that
        // replay before the blob is opened.
        using (WorkTransactionScope scope = new WorkTransactionScope(true))
          {
          this.UpdateXmlPart();
          scope.Complete();
          }
        using (Stream input = new StorageAction(GetStorage()).Read(this.Part, this.Part.Revision))
          {
          await input.CopyToAsync(stream);
          }
        }
      }

    /// <summary>
    /// The stream writes to Revision + 1. The row is updated only when the stream is closed, so a
    /// stream that is never closed leaves the part row at its old revision.
    /// </summary>
    public Stream GetWriteStream()
      {
      this.CheckSecurity(AccessType.Write);

      // Built from the current revision, the document's storage and the active
      // WorkTransactionScope.
      new StorageBase.Db.Transactions.UpdatePartTransaction(this.Part, this.Part.Revision, new DocumentAction(this.Part.Document_Id).GetStorage(), WorkTransactionScope.CurrentScope);


      StorageBase.Db.StreamWithCloseNotify stream = new StorageBase.Db.StreamWithCloseNotify(new StorageAction(GetStorage()).Write(this.Part, this.Part.Revision + 1));
      stream.OnClosed += OnWriteStreamClosed;

      return stream;
      }

    /// <summary>
    /// Called with the written length when the write stream closes. Incrementing Revision here
    /// makes it point at the blob just written.
    /// </summary>
    protected void OnWriteStreamClosed(long length)
      {
      //increment document revision
      this.IncDocRevision();

      //increment version for the part
      this.Part.Revision++;

      // Compares the state by its enum order, so only states ordered below changed are moved to
      // changed.
      if (this.Part.State < DocumentPart.StateType.changed)
        this.Part.SetChanged();

      //increment xml revision
      if (this.Part.PartType == StorageBase.Db.Model.PartType.xml)
        {
        // The uploaded file already contains the full xml, so setting XmlRevision to Revision
        // keeps UpdateXmlPart from replaying older operations over it.
        this.Part.XmlRevision = this.Part.Revision;
        this.Part.XmlDocumentRevision = 0;
        }

      //write back to database
      DapperExtensions.DapperExtensions.Update<DocumentPart>(WorkServerContext.Current.Connection, this.Part);
      }


    /// <summary>
    /// Copies a lazy part from its source into storage as revision 1 and marks it loaded. A loaded
    /// part is left as it is, without a database write. A deleted part throws.
    /// </summary>
    public void LazyLoad()
      {
      if (this.Part.State == DocumentPart.StateType.deleted)
        {
        throw new Exception("Accessing deleted part");
        }

      bool doupdate = false;
      //do lazyload of part
      if (this.Part.State == DocumentPart.StateType.lazy)
        {
        this.Part.Revision    = 1;
        this.Part.XmlRevision = 1;
        this.Part.XmlDocumentRevision = 0;

        //copy file from source to the workunit
        using (Stream writestream = new StorageAction(GetStorage()).Write(this.Part, this.Part.Revision))
          {
          using (Stream readstream = new PartAction(Part.Id).GetReadStream())
            {
            readstream.CopyTo(writestream);
            }
          }

        this.Part.State = DocumentPart.StateType.loaded;
        doupdate        = true;

        }

      if (doupdate == true)
        {
        //write back to database
        DapperExtensions.DapperExtensions.Update<DocumentPart>(WorkServerContext.Current.Connection, this.Part);
        }
      }

    /// <summary>
    /// Brings an xml part's blob up to date with the document's logged revision operations. It
    /// reads the blob at XmlRevision, applies the later "change" operations for this part, saves
    /// the result as Revision, and then deletes the old blob. Non-xml parts, an XmlRevision of -1,
    /// and an XmlRevision equal to Revision all return without work.
    /// </summary>
    protected void UpdateXmlPart()
      {
      DateTime starttime = DateTime.UtcNow;
      DateTime revtime = DateTime.UtcNow;
      if (this.Part.PartType != StorageBase.Db.Model.PartType.xml)
        return;
      if (this.Part.XmlRevision == -1)
        return;


      if (this.Part.XmlRevision == this.Part.Revision)
        {
        return;
        }
      // Holds a lock on the whole document for the current user while the blob is rebuilt.
      using (new WorkDbObjectLock(this.Document.Id, LicenseBase.Db.Action.UserLogin.CurrentUser.Id))
        {
        #region read and parse xml document 

        XmlDocument part = new XmlDocument();
        // Setting XmlResolver to null keeps loading from resolving external entities or DTDs.
        part.XmlResolver = null;
        using (Stream stream = new StorageAction(GetStorage()).Read(this.Part, this.Part.XmlRevision))
          {
          part.Load(stream);
          }

        //create dictionary for all xml nodes
        //id -> xmlnode
        XmlElement documentelement = part.DocumentElement;
        // Indexes every element by its OId attribute so operations can find their targets.
        // Elements without an OId, or with an empty one, are left out, and two elements with the
        // same OId make Dictionary.Add throw.
        XmlNodeList allnode = part.DocumentElement.SelectNodes(("//*"));
        Dictionary<string, XmlNode> nodes = new Dictionary<string, XmlNode>();
        foreach (XmlNode node in allnode)
          {
          XmlAttribute attr = node.Attributes["OId"];
          if (attr != null && !string.IsNullOrEmpty(attr.Value))
            nodes.Add(attr.Value, node);
          }

        #endregion

        #region read all operations and apply them in the correct order
        int revcount  = 0;
        double revlength = 0;

        foreach (RevisionOperation revop in WorkServerContext.Current.GetDocumentRevisionOperations(this.Part.Document_Id,
          this.Part.XmlDocumentRevision))
          {
          revcount++;
          revtime = DateTime.UtcNow;
          XmlDocument document = new XmlDocument();
          document.XmlResolver = null;
          XmlNode xmldeclnode = document.CreateXmlDeclaration("1.0", "UTF-8", null);
          document.AppendChild(xmldeclnode);
          XmlNode rootnode = document.CreateElement("document");
          document.AppendChild(rootnode);
          rootnode.InnerXml = revop.Operations;

          revlength = revlength + revop.Operations.Length;

          foreach (XmlNode node in document.DocumentElement.SelectNodes("part"))
            {
            // An operation applies only if it targets this part by name, has a revision above the
            // one already in the blob, and is a "change". For example, with XmlRevision 3, a part
            // entry with revision 3 is skipped and one with revision 4 is applied.
            if (node.Attributes.GetNamedItem("name").Value != this.Part.Name)
              continue;
            if (int.Parse(node.Attributes.GetNamedItem("revision").Value) <= this.Part.XmlRevision)
              continue;
            if (node.Attributes.GetNamedItem("operation").Value != "change")
              continue;
            foreach (XmlNode elemnode in node.SelectNodes("element"))
              {
              string id = elemnode.GetId();
              string operation = elemnode.Attributes.GetNamedItem("operation").Value;
              string data = elemnode.InnerXml;

              switch (operation)
                {
                // "new" and "change" both replace: the old element is removed, and the new
                // fragment is appended at the end of the root element, not at the old position.
                // Only the fragment's first node is indexed under the id. Operation names other
                // than new, change and delete are ignored.
                case "new":
                case "change":
                  {
                  if (nodes.ContainsKey(id))
                    {
                      nodes[id].ParentNode.RemoveChild(nodes[id]);
                     nodes.Remove(id);
                    }

                  XmlDocumentFragment frag = part.CreateDocumentFragment();
                  frag.InnerXml = data;
                  XmlNode xmlnode = frag.FirstChild;
                  documentelement.AppendChild(frag);
                  if (xmlnode != null)
                    nodes.Add(id, xmlnode);
                  break;
                  }
                case "delete":
                  {
                  if (nodes.ContainsKey(id))
                    {
                    nodes[id].ParentNode.RemoveChild(nodes[id]);
                    nodes.Remove(id);
                    }
                  break;
                  }
                }
              }
            }
          }
        //save xml document to blob
        using (Stream stream = new StorageAction(GetStorage()).Write(this.Part, this.Part.Revision))
          {
          part.Save(stream);
          }
        #endregion

        //write back to database
        int oldblobrem = this.Part.XmlRevision;

        // The old revision is kept so its blob can be deleted only after the row update succeeds.
        // If the update fails, the old blob stays, and the log entry records how many operations
        // were applied and how long it took.
        try
          {
          this.Part.XmlRevision = this.Part.Revision;
          this.Part.XmlDocumentRevision = 0;
          DapperExtensions.DapperExtensions.Update<DocumentPart>(WorkServerContext.Current.Connection, this.Part);
          }
        catch (Exception ex)
          {

          ElmahEx.Log(ex);
          Log.Error("Xml Revision could not be updated on part: " + this.Part.Id.ToString() + ", RevCount=" + revcount +", RevLength="+ revlength +", T1=" + (DateTime.UtcNow - starttime).TotalMilliseconds + "ms, T2=" + (DateTime.UtcNow - revtime).TotalMilliseconds + ", Exception=" + (ex.Message.Length > 20 ? ex.Message.Substring(0,20) : ex.Message) + "...");
          throw;
          }
        //remove old blob
        new StorageAction(GetStorage()).Delete(this.Part, oldblobrem);
        }
      }
    #endregion Public part methods

    public int GetRevision()
      {
      return Part.Revision;
      }

    public bool HasPart()
      {
      return Part != null ? true : false;
      }
    /// <summary>
    /// Replaces the part's content when the caller's revision matches. With pending set, the upload
    /// is stored as a pending part for later commit. The result carries the document id and
    /// revision and the part as JSON.
    /// </summary>
    public JSONDocumentRevision PutPart(int revision, Stream input, bool pending)
      {
      this.CheckSecurity(AccessType.Write);

      //run a quota-check before we copy the data
      if (!SpaceForFile(input.Length))
        throw new HttpExceptionEx(460, "Storage quota exceeded", HttpExceptionEx.ExceptionIdEnum.QuotaExceded);

      // A deleted part counts as revision 0, so a client writes into a deleted part by sending
      // revision 0.
      if (this.Part.State == DocumentPart.StateType.deleted)
        Part.Revision = 0;

      //run a revision-check
      if (this.Part.Revision != revision)
        throw new HttpException((int)HttpStatusCode.PreconditionFailed, "Revision mismatch");

      // Takes the part lock for five minutes around the whole upload, so that two puts on one part
      // are serialised.
      using (GetLock(TimeSpan.FromMinutes(5)))
        {
        //copy file to blob storage and increment document revision and commit roundtrip
        using (var scope = new WorkTransactionScope(true))
          {
          //edit a pending part and never commit?
          if (pending)
            DoPendingPut(input);
          else
            {
            // The new blob is written at the incremented revision. If anything before
            // scope.Complete fails, the database changes in the scope are not committed.
            Part.Revision++;
            //upload the file
            using (Stream stream = new StorageAction(GetStorage()).Write(this.Part, this.Part.Revision))
              {
              input.CopyTo(stream);
              }
            //set the part state to upload
            this.Part.State = DocumentPart.StateType.changed;
            //fixing a bug in the old server: some data were missing in the database part record
            //update part partial will return error HTTP.PreconditionFailed when revision mismatch
            DapperExtensions.DapperExtensions.Update<DocumentPart>(WorkServerContext.Current.Connection, this.Part);
            }
          scope.Complete();

          }
        }

      JSONDocumentRevision revisionresult = new JSONDocumentRevision { Id = Document.Id, Revision = Document.Revision };

      //copy the part to the result structure
      JSONDocumentPart xmlpart = (JSONDocumentPart)OnlineBase.Converter.JsonConverterFactory.Instance.Convert(Part);

      revisionresult.Parts.Add(xmlpart);

      return revisionresult;
      }


    /// <summary>
    /// Stores the upload as a pending part at the next revision under a new random blob name. If
    /// that fails and a pending part already exists, the current user's own entry is overwritten
    /// with this upload. An entry from another user gives 412, and with no entry the original
    /// exception is rethrown.
    /// </summary>
    protected void DoPendingPut(Stream input)
      {
      Guid myuserid = LicenseBase.Db.Action.UserLogin.CurrentUser.Id;

      //try to insert a pending part, if the pending already exists -> error
      PendingPart pendingpart = new PendingPart
        {
        Part_Id = this.Part.Id,
        Document_Id = this.Part.Document_Id,
        User_Id = myuserid,
        Revision = this.Part.Revision + 1,
        BlobName = Guid.NewGuid().ToString()
        };


      try
        {
        new InsertPendingPartTransaction(pendingpart);

        //upload the file to a new blob
        using (Stream stream = new StorageAction(GetStorage()).Write(pendingpart, pendingpart.Revision))
          {
          input.CopyTo(stream);
          }

        //database actions
        DapperExtensions.DapperExtensions.Insert<PendingPart>(WorkServerContext.Current.Connection, pendingpart);
        }
      catch (Exception)
        {

        //get the original pending and see if we have more luck this time
        PendingPart otherpart = WorkServerContext.Current.GetPendingPart(this.Part.Document_Id, this.Part.Id);
        if (otherpart != null)
          {
          if (otherpart.User_Id == myuserid)
            {
            DapperExtensions.DapperExtensions.Update(WorkServerContext.Current.Connection, pendingpart);
            return;
            }
          throw new HttpException((int)HttpStatusCode.PreconditionFailed, "Revision mismatch");
          }

        throw;
        }
      }


    /// <summary>
    /// Commits the current pending part by pointing the part row at the pending blob and revision,
    /// then removing the pending entry. With no pending part it fails with 409.
    /// </summary>
    public void ApplyPendingPart()
      {
      this.CheckSecurity(AccessType.Write);

      PendingPart pendingpart = WorkServerContext.Current.GetPendingPart(this.Part.Document_Id, this.Part.Id);

      if (pendingpart == null) //havn't found a "pending=true" put
        throw new HttpException((int)HttpStatusCode.Conflict, "No pending part to commit");

      if (pendingpart.Revision != this.Part.Revision) //this check is not needed because of a key!
        throw new HttpException((int)HttpStatusCode.PreconditionFailed, "Revision mismatch");

      // Receives a clone, so the part as it was before the revision and blob name change below.
      new ApplyPendingPartTransaction(this.Part.Clone());

      this.Part.Revision = pendingpart.Revision;
      this.Part.BlobName = pendingpart.BlobName;
      DapperExtensions.DapperExtensions.Update<DocumentPart>(WorkServerContext.Current.Connection, this.Part);
      WorkServerContext.Current.DeletePendingPart(pendingpart.Document_Id, pendingpart.Part_Id);

      }

    /// <summary>
    /// Replaces an xml part's content in full without a client revision check. XmlRevision is set
    /// to the new revision, so the stored document is taken as already complete.
    /// </summary>
    public JSONDocumentRevision PutPartXml(Stream input)
      {
      this.CheckSecurity(AccessType.Write);

      if (this.Part.PartType != StorageBase.Db.Model.PartType.xml)
        throw new HttpException((int)HttpStatusCode.Conflict, "Document part not xml");

      using (GetLock(TimeSpan.FromMinutes(5)))
        {
        //copy file to blob storage and increment document revision and commit roundtrip
        using (var scope = new WorkTransactionScope(true))
          {
          Part.Revision++;
          Part.XmlRevision = Part.Revision;
          Part.XmlDocumentRevision = 0;

          //upload the file
          using (Stream stream = new StorageAction(GetStorage()).Write(this.Part, this.Part.Revision))
            {
            input.CopyTo(stream);
            }
          //fixing a bug in the old server: some data were missing in the database part record
          //update part partial will return error HTTP.PreconditionFailed when revision mismatch
          DapperExtensions.DapperExtensions.Update<DocumentPart>(WorkServerContext.Current.Connection, this.Part);

          scope.Complete();

          }
        }

      JSONDocumentRevision revisionresult = new JSONDocumentRevision { Id = Document.Id, Revision = Document.Revision };

      //copy the part to the result structure
      JSONDocumentPart xmlpart = (JSONDocumentPart)OnlineBase.Converter.JsonConverterFactory.Instance.Convert(Part);

      revisionresult.Parts.Add(xmlpart);

      return revisionresult;
      }


    public string GetName()
      {
      return Part.Name;
      }

    public StorageBase.Db.Model.PartType GetPartType()
      {
      return Part.PartType;
      }

    /// <summary>
    /// The caller owns the returned part lock and must dispose it. The document lock is held only
    /// while the part lock is acquired and is released when this method returns.
    /// </summary>
    public WorkDbObjectLock GetLock(TimeSpan? duration = null)
      {
      //user is only needed for logging purposes, not for restricting user access
      Guid userid = LicenseBase.Db.Action.UserLogin.CurrentUser.Id;

      using (WorkDbObjectLock docLock = new WorkDbObjectLock(Part.Document_Id, userid))
        {
        //mutual exclusion access to the partid
        return new WorkDbObjectLock(DocumentPartId, userid, duration);
        }
      }
    }
  }
