// A stand-in for the public-maps service, written for this project: on 127.0.0.1, the calls that 011's FileAction
// makes under PublicMapsBaseUrl + "publicmap/". publishmap (FileAction.PublishMap: FileApi Publish, PublishMap,
// PublishMaps) records a map from the PublishMapModel it is sent and answers it with the id it gives it;
// UpdatePreview (FileAction.UpdatePreview: FileApi UpdatePreview) gives the newest map of that user with that name
// the new container; DeleteMaps (FileApi DeletePublicMaps), DeleteMap and DeleteAllUsersMaps remove maps;
// GetPublicMap answers one. A map keeps its id, user, file and the container whose blob the site wrote, in memory.
// Its MapUrl is its GetPublicMap address here. Every call but GetPublicMap (which the site sends without
// credentials) must bring the Basic credentials PublicMapsActionUsername/Password of the site's Web.config.
// Usage: dotnet stubs/PublicMaps/bin/Debug/net10.0/PublicMaps.dll <site Web.config> [port]
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;

var settings = XDocument.Load(args[0]).Descendants("add").Where(a => a.Attribute("key") != null)
    .ToDictionary(a => (string)a.Attribute("key"), a => (string)a.Attribute("value"));
var credentials = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(settings["PublicMapsActionUsername"] + ":" + settings["PublicMapsActionPassword"]));
var port = args.Length > 1 ? args[1] : "8092";
var maps = new SortedDictionary<int, JsonObject>();
int lastId = 0;
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Public-maps stand-in on 127.0.0.1:{port}");
while (true)
{
    var ctx = listener.GetContext();
    var req = ctx.Request;
    string body = new StreamReader(req.InputStream).ReadToEnd(), action = req.Url.AbsolutePath.ToLowerInvariant();
    int status = 200; string reply;
    try
    {
        if (action != "/publicmap/getpublicmap" && req.Headers["Authorization"] != credentials) { status = 401; reply = "\"wrong credentials\""; }
        else reply = Answer(action, req.QueryString, body.Length > 0 ? JsonNode.Parse(body).AsObject() : new JsonObject(), ref status);
    }
    catch (Exception e) { status = 400; reply = JsonValue.Create(e.Message).ToJsonString(); }
    try
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        ctx.Response.OutputStream.Write(Encoding.UTF8.GetBytes(reply));
        ctx.Response.Close();
    }
    catch (Exception e) when (e is ObjectDisposedException or HttpListenerException) { } // answered already (411 to a POST without a length), or the caller has gone
}

string Answer(string action, NameValueCollection query, JsonObject request, ref int status)
{
    JsonObject map;
    switch (action)
    {
        case "/publicmap/publishmap":
            // The map as FileAction sends it: the user, the file, the blob container and the descriptions.
            map = new JsonObject { ["Id"] = ++lastId, ["Map_Type"] = 0, ["ViewCount"] = 0, ["DownloadCount"] = 0, ["PublishDate"] = DateTime.UtcNow,
                ["MapUrl"] = $"http://127.0.0.1:{port}/publicmap/GetPublicMap?mapid={lastId}", ["User_Id"] = (string)request["UserId"],
                ["UserName"] = (string)request["Email"], ["Name"] = (string)request["Pub_Map_File_Name"], ["Title"] = (string)request["Pub_Map_File_Name"] };
            foreach (var key in new[] { "Container_Id", "MindView_File_Id", "Description", "Language", "Categories", "Tags" })
                map[key] = request[key]?.DeepClone();
            maps[lastId] = map;
            return map.ToJsonString();
        case "/publicmap/updatepreview":
            map = maps.Values.LastOrDefault(m => Same(m["User_Id"], (string)request["UserId"]) && (string)m["Name"] == (string)request["Pub_Map_File_Name"]);
            if (map == null) break;
            map["Container_Id"] = request["Container_Id"]?.DeepClone();
            return map.ToJsonString();
        case "/publicmap/getpublicmap":
            if (!maps.TryGetValue(int.Parse(query["mapid"]), out map)) break;
            return map.ToJsonString();
        case "/publicmap/deletemap":
            if (!maps.Remove(int.Parse(query["mapid"]))) break;
            return "1";
        case "/publicmap/deletemaps":
            var ids = request["Map_Ids"].AsArray().Select(n => (int)n).ToList();
            return Delete(m => ids.Contains((int)m["Id"]) && Same(m["User_Id"], (string)request["User_Id"]));
        case "/publicmap/deleteallusersmaps":
            return Delete(m => Same(m["User_Id"], query["userid"]));
        default:
            status = 404; return "\"unknown call\"";
    }
    status = 404; return "\"no such map\"";
}

string Delete(Func<JsonObject, bool> which)
{
    var gone = maps.Where(m => which(m.Value)).Select(m => m.Key).ToList();
    gone.ForEach(id => maps.Remove(id));
    return gone.Count.ToString();
}

static bool Same(JsonNode a, string b) => string.Equals((string)a, b, StringComparison.OrdinalIgnoreCase);
