/*
 * Lists every open document as a JSON file: all OpenDocument rows come through the current storage
 * context's connection, and each row's File_Id is turned into JSON through FileAction. An empty
 * table yields an empty list.
 */
using DapperExtensions;

using StorageBase.JSON;

using System.Collections.Generic;
using StorageBase.Db.Model;

namespace StorageBase.Db.Action.Admin {
  public class AdminAction {

    public IEnumerable<JSONFile> GetListOfOpenDocuments() {
      List<JSONFile> jsons = new List<JSONFile>();

      var opendocs = StorageContext.Current.Connection.GetList<OpenDocument>();
      foreach(OpenDocument od in opendocs) {
        FileAction fact = new FileAction(od.File_Id);
        JSONFile j = fact.GetJsonFile(false);
        jsons.Add(j);
      }

      return jsons;
    }
  }
}
