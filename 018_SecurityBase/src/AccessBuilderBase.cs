/*
 * Base for per-type access builders: reports T as its key, subclasses build the DBAccess.
 */
using System;

namespace SecurityBase {
  public abstract class AccessBuilderBase<T> : IDBAccessBuilder where T : ISecurityEnabled {
    public Type GetObjectType() {
      return typeof(T);
    }

    public abstract DBAccess BuildDBAccess( ISecurityEnabled obj );
  }
}
