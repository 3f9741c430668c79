using System;
using System.Web;
using LicenseBase.Db;
using ALTALIXBase;
using StorageBase.Db;
using WorkServer.Db;

namespace SharedWorkspace.Db
{
    public class EFSessionModule : IHttpModule
    {
        public void Dispose()
        {
        }

        public void Init(HttpApplication context)
        {
            context.EndRequest += delegate(Object a, EventArgs b)
                                  {
                                      StorageContext.ResetConnection();
                                      LicenseContext.ResetConnection();
                                      WorkServerContext.ResetConnection();
                                  };
        }
    }
}
