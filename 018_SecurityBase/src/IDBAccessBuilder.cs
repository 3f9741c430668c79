/*
 * Builds a DBAccess for objects of the type GetObjectType reports.
 */
using System;

namespace SecurityBase {
  public interface IDBAccessBuilder {
    Type GetObjectType();
    DBAccess BuildDBAccess( ISecurityEnabled obj );
  }
}
