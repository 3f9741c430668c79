/*
 * Wraps one Part row and moves its content through StorageAction, naming each stored copy by
 * revision. A write registers an UpdatePartTransaction with the current scope. When the revision
 * advances, closing the returned stream updates the file's and part's size and revision records.
 * Delete removes the stored blob and then the row, after a write-access check unless bypassed.
 */
namespace StorageBase.Db.Action {
  using DapperExtensions;

  using StorageBase.Db.LazyLoad;
  using StorageBase.Db.Model;

  using System;
  using System.IO;

  public class PartAction {
    #region Fields

    /// <summary>
    /// Cache of the loaded part, filled on first access to Part or preset by a constructor.
    /// </summary>
    private PartLazyLoaded _part;
    protected Guid PartId;

    #endregion

    /// <summary>
    /// Gets the part.
    /// </summary>
    /// <value>The part.</value>
    protected PartLazyLoaded Part {
      // Loads at most once on success; if Get returns null, _part stays null and the next access
      // queries again. Methods other than PartExist dereference Part, so they require the part to
      // exist.
      get {
        if (_part == null) {
          var part = Get(PartId);
          if (part != null) {
            _part = new PartLazyLoaded(part);
          }
        }
        return _part;
      }
    }

    /// <summary>
    /// Gets the part id the specified id.
    /// </summary>
    /// <param name="Id">The id.</param>
    /// <returns></returns>
    public static Part Get(Guid Id) {
      return StorageContext.Current.Connection.Get<Part>(Id);
    }

    public PartAction(Guid id) {
      this.PartId = id;
    }

    /// <summary>
    /// Both object-taking constructors preset the cache, so Part needs no database read.
    /// </summary>
    public PartAction(Part part) {
      _part = new PartLazyLoaded(part);
      this.PartId = part.Id;
    }

    public PartAction(PartLazyLoaded part) {
      _part = part;
      this.PartId = part.Id;
    }

    /// <summary>
    /// Determines whether [is part exist].
    /// </summary>
    /// <returns></returns>
    public bool PartExist() {
      return Part != null;
    }

    /// <summary>
    /// Gets the read stream.
    /// </summary>
    /// <returns></returns>
    public Stream GetReadStream() {
      // Reads the blob stored under the part's current revision number.
      return new StorageAction(Part.File.Storage).Read(Part, Part.Revision);
    }

    /// <summary>
    /// Gets the write stream.
    /// </summary>
    /// <returns></returns>
    public Stream GetWriteStream(bool updaterev = true) {
      // With Part.Revision 3 and updaterev true, the stream writes revision 4 and the transaction
      // receives 3, the revision being replaced.
      int revnumber = updaterev ? Part.Revision + 1 : Part.Revision;

      // The transaction is built with the current StorageTransactionScope; the object itself isn't
      // kept here.
      new StorageBase.Db.Transactions.UpdatePartTransaction(Part, revnumber - 1, Part.File.Storage, StorageTransactionScope.CurrentScope);

      var storageaction = new StorageAction(Part.File.Storage);
      var stream = storageaction.Write(Part, revnumber);
      if (updaterev) {
        // Only when the revision advances is the stream wrapped, so that closing it reports the
        // written length to OnWriteStreamClosed.
        var covstream = new StreamWithCloseNotify(stream);
        covstream.OnClosed += (l) => OnWriteStreamClosed(l);
        return covstream;
      } else {
        return stream;
      }
    }

    /// <summary>
    /// Called when [write stream closed].
    /// </summary>
    /// <param name="length">The length.</param>
    protected void OnWriteStreamClosed(long length) {
      // This must run before Part.Size is overwritten below: for a part that was 100 bytes and is
      // rewritten with 150, the file grows by 50.
      Part.File.Size += (length - Part.Size);
      Part.File.Revision++;
      Part.File.ModifyDate = DateTime.UtcNow;
      Part.File.ModifyByUserId = LicenseBase.Db.Action.UserLogin.CurrentUser.Id;
      Part.File.ModifyByUser = LicenseBase.Db.Action.UserLogin.CurrentUser.Name;

      StorageContext.Current.FileUpdateRevSize(Part.File);

      // Raising the part's revision here matches the revision number the stream wrote to, so later
      // reads find the new blob.
      Part.Revision++;
      Part.Size = length;
      StorageContext.Current.PartUpdateRevSize(Part);
    }

    /// <summary>
    /// Deletes this instance.
    /// </summary>
    /// <exception cref="DeleteNotAllowed"></exception>
    public void Delete(bool bypasssecurity = false) {
      // Unless bypassed, only Write access to the owning file permits deletion.
      if (!bypasssecurity && new FileAction(this.Part.File).GetAccessForUser(LicenseBase.Db.Action.UserLogin.CurrentUser.Id) != AccessType.Write) {
        throw new OnlineBase.Security.DBAccess.DeleteNotAllowed(Part);
      }

      // Only the blob of the current revision is deleted here, before the database row.
      new StorageAction(Part.File.Storage).Delete(Part, Part.Revision);
      // The cast makes Dapper delete the row as a Part entity.
      StorageContext.Current.Connection.Delete((Part)Part);
    }
  }
}
