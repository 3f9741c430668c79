/*
 * Maps object types to access builders and turns an ISecurityEnabled object into a DBAccess by
 * calling the builder registered for its type. A shared instance is reached through GetThis, while
 * the public constructor also allows separate registries.
 */
using System;
using System.Collections.Generic;

namespace SecurityBase {
  public class SecurityManager {
    private static SecurityManager theoneandonly = new SecurityManager();

    public static SecurityManager GetThis() {
      return theoneandonly;
    }

    private Dictionary<Type, IDBAccessBuilder> AccessBuilders;

    public SecurityManager() {
      AccessBuilders = new Dictionary<Type, IDBAccessBuilder>();
    }

    public void Clear() {
      AccessBuilders.Clear();
    }

    public void RegisterAccessBuilder( IDBAccessBuilder builder ) {
      // Dictionary.Add throws when a builder for that type already exists, so call Clear before
      // re-registering.
      AccessBuilders.Add( builder.GetObjectType(), builder );
    }

    /// <summary>
    /// Virtual so subclasses can choose a different lookup key for an object.
    /// </summary>
    public virtual Type GetObjectType( ISecurityEnabled obj ) {
      return obj.GetType();
    }

    public IDBAccessBuilder GetDBAccessBuilder( Type type ) {
      if ( !AccessBuilders.ContainsKey( type ) ) {
        return null;
      }
      return AccessBuilders[type];
    }

    public DBAccess GetDBAccess( ISecurityEnabled obj ) {
      try {
        Type type = GetObjectType( obj );
        // Falls back only one level: with C derived from B derived from A and only A registered, a
        // C object finds no builder.
        if ( !AccessBuilders.ContainsKey( type ) ) {
          type = type.BaseType;
        }
        IDBAccessBuilder builder = AccessBuilders[type];
        return builder.BuildDBAccess( obj );
      }
      catch ( Exception ) {
        return new DBAccess( false, false, false, false );
      }
    }
  }
}
