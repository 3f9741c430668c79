/*
 * Storage model for a document row, holding its identity, name, revision counters, owner, open,
 * timeout and modify timestamps, the id of its storage, and the container name that serves as its
 * storage name.
 */
using System;
using OnlineBase.Model;
using OnlineBase.Security;

namespace WorkServer.Db.Model
{
  public class Document: IModelBase, ISecurityEnabled, SelfTestDBModel
  {    
    public Guid Id
    {
        get;
        set;
    }

    public string Name
    {
      get;
      set;
    }

    public int Revision
    {
      get;
      set;
    }

    public Guid Owner
    {
        get;
        set;
    }

    public int UserLoginOffRev
    {
        get;
        set;
    }

    public DateTime TimeOut
    {
        get;
        set;
    }

    public DateTime OpenDate
    {
        get;
        set;
    }

    public Guid Storage_Id
    {
        get;
        set;
    }
    
    public DateTime ModifyDate
    {
      get;
      set;
    }

    public Guid ModifyByUserId
    {
      get;
      set;
    }

    public string ContainerName
    {
      get;
      set;
    }

    public int SavedRevision
    {
        get;
        set;
    }

    /// <summary>
    /// A new instance starts at revision 0, gets a freshly generated GUID string as its container
    /// name, and records the current UTC time as OpenDate.
    /// </summary>
    public Document( )
    {
      Revision = 0;
      ContainerName = Guid.NewGuid().ToString();
        OpenDate = DateTime.UtcNow;
    }

    /// <summary>
    /// Returns ContainerName, the generated GUID unless a different value was assigned later.
    /// </summary>
    public string GetStorageName( )
    {
      return ContainerName;
    }
  }
}
