/*
 * Manages task rows and their assigned users for files. Single tasks load lazily by id and can be
 * updated, deactivated, deleted or converted to JSON; the static list methods convert the current
 * user's tasks. ExtractTaskData replaces all tasks of a file from an XML document after a
 * write-access check. GetTaskDataXML writes them back using the same property names and value
 * formats, so the two round-trip.
 */
namespace StorageBase.Db.Action {

  using DapperExtensions;

  using StorageBase.Db.Model;
  using StorageBase.JSON;

  using OnlineBase.Converter;
  using OnlineBase.Security;

  using LicenseBase.Db.Action;
  using LicenseBase.Db.Model;

  using System.Linq;
  using System.Xml.Linq;
  using System.Collections.Generic;
  using System;

  public class TaskAction {

    public Guid TaskId { get; set; }

    /// <summary>
    /// Filled on first access to task or by the MWTask constructor; a missing row leaves it null,
    /// and the next access queries again.
    /// </summary>
    private MWTask _task;

    private MWTask task {
      get {
        if (_task == null) {
          _task = StorageContext.Current.Connection.Get<MWTask>(TaskId);
        }
        return _task;
      }
    }

    public TaskAction(MWTask task) {
      TaskId = task.Id;
      _task = task;
    }

    public TaskAction(Guid id) {
      TaskId = id;
    }

    public void Delete() {
      StorageContext.Current.Connection.Delete(task);
    }

    /// <summary>
    /// The cast requires the converter factory to return a JSONTask for an MWTask.
    /// </summary>
    public JSONTask GetJSONTask() {
      return (JSONTask)JsonConverterFactory.Instance.Convert(task);
    }

    /// <summary>
    /// Tasks are looked up by the current user's Id here, but by e-mail in GetActiveTasks.
    /// </summary>
    public static IList<JSONTask> GetTasks() {
      Guid User_Id = UserLogin.CurrentUser.Id;
      List<JSONTask> jsontasks = new List<JSONTask>();

      foreach (var task in StorageContext.Current.GetTasksForUser(User_Id)) {
        JSONTask jsontask = (JSONTask) JsonConverterFactory.Instance.Convert(task);
        jsontasks.Add(jsontask);
      }

      return jsontasks;
    }

    public static List<JSONTask> GetActiveTasks() {
      string email = UserLogin.CurrentUser.Email;
      List<JSONTask> jsontasks = new List<JSONTask>();

      foreach (var task in StorageContext.Current.GetActiveTasksForUser(email)) {
        JSONTask jsontask = (JSONTask) JsonConverterFactory.Instance.Convert(task);
        jsontasks.Add(jsontask);
      }

      return jsontasks;
    }

    public void SetInactive() {
      task.IsActive = false;
      StorageContext.Current.Connection.Update(task);
    }

    /// <summary>
    /// Only fields whose editable flag is set are copied; IsActive is copied regardless, and
    /// Completion and Completed share one flag.
    /// </summary>
    public void Update(JSONTask ut) {
      if (task.StartDateEditable) {
        task.StartDate = ut.StartDate;
      }

      if (task.EndDateEditable) {
        task.EndDate = ut.EndDate;
      }

      if (task.CompletionEditable) {
        task.Completion = ut.Completion;
        task.Completed = ut.Completed;
      }

      if (task.PriorityEditable) {
        task.Priority = ut.Priority;
      }

      task.IsActive = ut.IsActive;

      if (task.DurationEditable) {
        task.Duration = ut.Duration;
      }

      StorageContext.Current.Connection.Update(task);
    }

    /// <summary>
    /// Expects a root element holding a "document" with an "id" attribute, and "branch" children
    /// each with id, name, users, an optional rootpath and "property" children.
    /// </summary>
    public static void ExtractTaskData(XDocument tasks) {
      XElement doc = tasks.Root.Element("document");
      var file_id = new Guid(doc.Attribute("id").Value);
      var fileaction = new FileAction(file_id);
      // Checked before any task is removed or inserted.
      fileaction.CheckSecurity(AccessType.Write);
      // Tasks are replaced rather than merged: the file's existing tasks are deleted, then every
      // branch is inserted anew.
      StorageContext.Current.DeleteAllTasksOnFile(file_id);

      foreach(XElement branch in doc.Elements("branch")) {
        var task = SetTaskProperties(branch.Elements("property"));
        // The id comes from the XML, matching what GetBranchWithAttributes writes, so ids survive
        // a round trip.
        task.Id = new Guid(branch.Attribute("id").Value);
        task.Name = branch.Attribute("name").Value;
        task.File_Id = file_id;
        // The string cast yields null when rootpath is absent, where .Value would throw.
        task.RootPath = (string)branch.Attribute("rootpath");
        task.IsActive = true;

        StorageContext.Current.Connection.Insert(task);
        SetTaskUsers(branch, task.Id, file_id);
      }
    }

    private static void SetTaskUsers(XElement branch, Guid taskid, Guid fileid) {
      // Entries are separated by ';' and each splits at '#' into the e-mail and the user id, the
      // format GetTaskUsersString produces.
      foreach(String users in branch.Attribute("users").Value.Split(';')) {
          var taskuser = new TaskUser {
            Id = Guid.NewGuid(),
            Task_Id = taskid,
            Email = users.Split('#')[0],
            User_Id = new Guid(users.Split('#')[1])
          };

        StorageContext.Current.Connection.Insert(taskuser);
      }
    }

    private static MWTask SetTaskProperties(IEnumerable<XElement> properties) {
      var task = new MWTask();

      // Properties are matched by their "name" attribute, and any name other than the first four
      // is parsed as End Date; a "w" of "1" marks the field editable.
      foreach (XElement property in properties) {
        string prop = property.Attribute("name").Value;

        if(prop == "Priority") {
          task.Priority = Convert.ToInt32(property.Attribute("v").Value);
          task.PriorityEditable = property.Attribute("w").Value == "1" ? true : false;
        } else if(prop == "Completion in %") {
          task.Completion = Convert.ToInt32(property.Attribute("v").Value);
          task.CompletionEditable = property.Attribute("w").Value == "1" ? true : false;
        } else if(prop == "Duration") {
          // For "PT12H30M00S", dropping "PT" leaves "12H30M00S" and indexOfH is 2, so PTM holds
          // hours (12), PTS minutes (30) and Time seconds (0); the sums give 750 minutes and then
          // 45000 seconds. Minutes and seconds must be exactly two digits.
          string duration = property.Attribute("v").Value.Substring(2);
          int indexOfH = duration.IndexOf("H");
          int PTM = Convert.ToInt32(duration.Substring(0, indexOfH));
          int PTS = Convert.ToInt32(duration.Substring(indexOfH + 1, 2));
          int Time = Convert.ToInt32(duration.Substring(indexOfH + 4, 2));

          PTS = PTS + (PTM*60);
          Time = Time + (PTS*60);

          task.Duration = Time;
          task.DurationEditable = property.Attribute("w").Value == "1" ? true : false;
        } else if(prop == "Start Date") {
          // The value must start with yyyy-MM-dd; anything after those ten characters, such as a
          // time of day, is ignored.
          int year = Convert.ToInt32(property.Attribute("v").Value.Substring(0, 4));
          int month = Convert.ToInt32(property.Attribute("v").Value.Substring(5, 2));
          int day = Convert.ToInt32(property.Attribute("v").Value.Substring(8, 2));

          task.StartDate = new DateTime(year, month, day);
          task.StartDateEditable = property.Attribute("w").Value == "1" ? true : false;
        } else {
          string enddate = property.Attribute("v").Value;
          int year = Convert.ToInt32(property.Attribute("v").Value.Substring(0, 4));
          int month = Convert.ToInt32(property.Attribute("v").Value.Substring(5, 2));
          int day = Convert.ToInt32(property.Attribute("v").Value.Substring(8, 2));

          task.EndDate = new DateTime(year, month, day);
          task.EndDateEditable = property.Attribute("w").Value == "1" ? true : false;
        }
      }

      return task;
    }

    /// <summary>
    /// Produces a UTF-8 standalone declaration, then mwxmltasks, then one document element holding
    /// a branch per task of the file.
    /// </summary>
    public static XDocument GetTaskDataXML(Guid File_Id) {
      XDocument doc = new XDocument();
      doc.Declaration = new XDeclaration("1.0", "utf-8", "yes");

      XElement mwxmltasks = new XElement("mwxmltasks");
      doc.Add(mwxmltasks);

      XElement document = GetDocumentWithAttributes(File_Id);

      foreach (MWTask filetask in StorageContext.Current.GetTasksOnFile(File_Id)) {
        document.Add(GetBranchWithAttributes(filetask));
      }

      mwxmltasks.Add(document);

      return doc;
    }

    private static XElement GetBranchWithAttributes(MWTask filetask) {
      XElement branch = new XElement("branch");
      branch.SetAttributeValue("id", filetask.Id);
      branch.SetAttributeValue("name", filetask.Name);
      branch.SetAttributeValue("users", GetTaskUsersString(filetask.Id));

      // Each property is written only when its value is non-null, with "w" as 1 or 0 and a "name"
      // matching the branches that SetTaskProperties parses.
      if(filetask.Priority != null) {
        XElement property = new XElement("property");
        property.SetAttributeValue("n", "branch.priority");
        property.SetAttributeValue("name", "Priority");
        if(filetask.PriorityEditable) {
          property.SetAttributeValue("w", 1);
        } else {
          property.SetAttributeValue("w", 0);
        }
        property.SetAttributeValue("v", filetask.Priority);
        property.SetAttributeValue("type", "int");
        property.SetAttributeValue("min", 0);
        property.SetAttributeValue("max", 1000);

        branch.Add(property);
      }

      if (filetask.Completion != null) {
        XElement completion = new XElement("property");
        completion.SetAttributeValue("n", "branch.percentcomplete");
        completion.SetAttributeValue("name", "Completion in %");
        if(filetask.CompletionEditable) {
          completion.SetAttributeValue("w", 1);
        } else {
          completion.SetAttributeValue("w", 0);
        }
        completion.SetAttributeValue("v", filetask.Completion);
        completion.SetAttributeValue("type", "int");
        completion.SetAttributeValue("min", 0);
        completion.SetAttributeValue("max", 100);

        branch.Add(completion);
      }

      if (filetask.Duration != null) {
        XElement duration = new XElement("property");
        duration.SetAttributeValue("n", "task.duration");
        duration.SetAttributeValue("name", "Duration");
        if(filetask.DurationEditable) {
          duration.SetAttributeValue("w", 1);
        } else {
          duration.SetAttributeValue("w", 0);
        }
        // Seconds below a whole minute are dropped: 45059 is written as "PT12H30M00S", which reads
        // back as 45000.
        duration.SetAttributeValue("v", GetDurationString((int)filetask.Duration));
        duration.SetAttributeValue("type", "span");
        duration.SetAttributeValue("min", 0);
        duration.SetAttributeValue("max", 1000000);
        branch.Add(duration);
      }

      if (filetask.StartDate != null) {
        XElement startdate = new XElement("property");
        startdate.SetAttributeValue("n", "task.start");
        startdate.SetAttributeValue("name", "Start Date");
        if(filetask.StartDateEditable) {
          startdate.SetAttributeValue("w", 1);
        } else {
          startdate.SetAttributeValue("w", 0);
        }
        startdate.SetAttributeValue("v", GetDateString((DateTime)filetask.StartDate));
        startdate.SetAttributeValue("type", "date");
        startdate.SetAttributeValue("min", "2000-01-01");
        startdate.SetAttributeValue("max", "2100-01-01");

        branch.Add(startdate);      
      }

      if (filetask.EndDate != null) {
        XElement enddate = new XElement("property");
        enddate.SetAttributeValue("n", "task.end");
        enddate.SetAttributeValue("name", "End Date");
        if(filetask.EndDateEditable) {
          enddate.SetAttributeValue("w", 1);
        } else {
          enddate.SetAttributeValue("w", 0);
        }
        enddate.SetAttributeValue("v", GetDateString((DateTime)filetask.EndDate));
        enddate.SetAttributeValue("type", "date");
        enddate.SetAttributeValue("min", "2000-01-01");
        enddate.SetAttributeValue("max", "2100-01-01");
        branch.Add(enddate);  
      }

      return branch;
    }

    private static string GetDateString(DateTime date) {
      string MM = date.Month + "";
      string DD = date.Day + "";

      // Pads month and day to two digits so the fixed Substring positions in SetTaskProperties
      // read them back correctly.
      if(date.Month < 10) {MM = 0 + "" + date.Month;}
      if(date.Day < 10) {DD = 0 + "" + date.Day ;}

      return (date.Year + "-" + MM + "-" + DD);
    }

    private static string GetDurationString(int duration) {
      string d = "PT";
      // For 3725 seconds, hour is 1 and the minute is (3725 - 3600) / 60 = 2, giving "PT1H02M00S".
      // Hours are unpadded and located through "H" when parsed; minutes are padded to match the
      // two-digit read.
      int hour = duration / 3600;
      String H = d + hour;
      int mintue = (duration - (3600 * hour)) / 60;
      String M = mintue + "";
      if(mintue < 10) {M = "0" + M;}

      return H + "H" + M + "M" + "00S";
    }

    private static string GetTaskUsersString(Guid taskid) {
      string users = "";
      List<TaskUser> taskuserlist = StorageContext.Current.GetTaskUsers(taskid).ToList<TaskUser>();
      // Joins every user but the last with a trailing ';', so the finished string has no trailing
      // separator.
      for (int i = 0; i < taskuserlist.Count-1; i++) {
        users = users + taskuserlist[i].Email + "#" + taskuserlist[i].User_Id + ";";
      }
      // A task without users yields an empty string.
      if (taskuserlist.Count > 0) {
        users = users + taskuserlist[taskuserlist.Count-1].Email + "#" + taskuserlist[taskuserlist.Count-1].User_Id;
      }
      return users;
    }

    private static XElement GetDocumentWithAttributes(Guid fileid) {
      XElement file = new XElement("document");
      // The document's name and owner both come from this FileAction; the owner's name and e-mail
      // are read through UserAction.
      var filedetails = new FileAction(fileid);

      file.SetAttributeValue("id", fileid);
      file.SetAttributeValue("name", filedetails.Name);

      //User Details 
      var user = new UserAction(filedetails.User_Id);
      file.SetAttributeValue("ownername", user.User.Name);
      file.SetAttributeValue("owneremail", user.User.Email);

      return file;
    }
  }
}
