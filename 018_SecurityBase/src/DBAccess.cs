/*
 * Carries four permission flags for an object, all false unless passed in, plus a family of
 * exceptions that callers can raise when an operation on a security-enabled object is refused.
 */
using System;

namespace SecurityBase {
  public class DBAccess {
    public DBAccess( bool allowview = false, bool allowinsert = false, bool allowupdate = false, bool allowdelete = false ) {
      this.AllowView = allowview;
      this.AllowInsert = allowinsert;
      this.AllowUpdate = allowupdate;
      this.AllowDelete = allowdelete;
    }

    /// <summary>
    /// Setters are protected, so only subclasses can change a flag after construction.
    /// </summary>
    public bool AllowView { get; protected set; }
    public bool AllowInsert { get; protected set; }
    public bool AllowUpdate { get; protected set; }
    public bool AllowDelete { get; protected set; }

    public class SecurityException : Exception {
      /// <summary>
      /// The message names the object's runtime type, or is empty when obj is null.
      /// </summary>
      public SecurityException( ISecurityEnabled obj ) : base( obj != null ? "Object: " + obj.GetType() : "" ) {
      }
    }

    public class ViewNotAllowed : SecurityException {
      public ViewNotAllowed( ISecurityEnabled obj ) : base( obj ) {
      }
    }

    public class InsertNotAllowed : SecurityException {
      public InsertNotAllowed( ISecurityEnabled obj ) : base( obj ) {
      }
    }

    public class UpdateNotAllowed : SecurityException {
      public UpdateNotAllowed( ISecurityEnabled obj ) : base( obj ) {
      }
    }

    public class DeleteNotAllowed : SecurityException {
      public DeleteNotAllowed( ISecurityEnabled obj ) : base( obj ) {
      }
    }

    /// <summary>
    /// No flag in this class corresponds to sharing or foreign groups; these exceptions carry only
    /// the object.
    /// </summary>
    public class ShareNotAllowed : SecurityException {
      public ShareNotAllowed( ISecurityEnabled obj ) : base( obj ) {
      }
    }

    public class NoAccessToForeignGroup : SecurityException {
      public NoAccessToForeignGroup( ISecurityEnabled obj ) : base( obj ) {
      }
    }
  }
}
