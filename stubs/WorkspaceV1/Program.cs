// A stand-in for the old (V1) workspace server, written for this project: on 127.0.0.1 it answers the four
// actions 009's WorkspaceMigration calls (GET action/?action=userme, home, folderlist&folderid=,
// downloadfile&fileid=), each with HTTP Basic credentials, from a folder on disk. Each user is a folder
// <data folder>/<email>/ (the user's home: its subfolders and files) and a file <data folder>/<email>.password
// holding the password. The home reply names the user's home folder; a folderlist names a folder's
// subfolders and files (.mvdx files as mind-map documents), each by an id that is its path, hex-encoded.
// Usage: dotnet stubs/WorkspaceV1/bin/Debug/net10.0/WorkspaceV1.dll <data folder> [port]
using System.Net;
using System.Text;
using System.Xml.Linq;

var root = Path.GetFullPath(args[0]);
var port = args.Length > 1 ? args[1] : "8093";
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Old workspace server stand-in on 127.0.0.1:{port}, users in {root}");
while (true)
{
    var ctx = listener.GetContext();
    var res = ctx.Response;
    try
    {
        var email = User(ctx.Request.Headers["Authorization"]);
        if (email == null)
        {
            res.StatusCode = 401;
            res.AddHeader("WWW-Authenticate", "Basic realm=\"workspace\"");
        }
        else if (ctx.Request.Url.AbsolutePath != "/action/") res.StatusCode = 404;
        else Answer(ctx.Request.QueryString, Path.Combine(root, email), email, res);
    }
    catch (Exception e) when (e is IOException or FormatException or UnauthorizedAccessException) { res.StatusCode = 404; }
    try { res.Close(); } catch (HttpListenerException) { } // the caller left
}

// The email of a known user whose password the Basic credentials carry, else null.
string User(string authorization)
{
    if (authorization == null || !authorization.StartsWith("Basic ")) return null;
    var pair = Encoding.UTF8.GetString(Convert.FromBase64String(authorization[6..])).Split(':', 2);
    var password = Path.Combine(root, pair[0] + ".password");
    return pair.Length == 2 && !pair[0].Contains('/') && File.Exists(password) && Directory.Exists(Path.Combine(root, pair[0]))
        && File.ReadAllText(password).TrimEnd('\r', '\n') == pair[1] ? pair[0] : null;
}

void Answer(System.Collections.Specialized.NameValueCollection query, string home, string email, HttpListenerResponse res)
{
    string Id(string path) => Convert.ToHexString(Encoding.UTF8.GetBytes(path == home ? "/" : "/" + Path.GetRelativePath(home, path)));
    // A path from an id, only inside the user's home.
    string FromId(string id)
    {
        var path = Path.GetFullPath(home + Encoding.UTF8.GetString(Convert.FromHexString(id ?? "")));
        return path == home || path.StartsWith(home + "/") ? path : throw new FileNotFoundException();
    }
    XElement Folder(string path) => new("folder", new XAttribute("id", Id(path)), new XAttribute("name", Path.GetFileName(path)), new XAttribute("userid", email));
    XElement File(string path)
    {
        bool map = path.EndsWith(".mvdx", StringComparison.OrdinalIgnoreCase);
        return new(map ? "document" : "file", new XAttribute("id", Id(path)), new XAttribute("name", Path.GetFileName(path)), new XAttribute("userid", email),
            new XAttribute("parentid", Id(Path.GetDirectoryName(path))), new XAttribute("binary", map ? "false" : "true"), new XAttribute("size", new FileInfo(path).Length));
    }
    XElement reply;
    switch (query["action"])
    {
        case "userme":
            reply = new XElement("user", new XAttribute("userid", email), new XAttribute("email", email));
            break;
        case "home":
            reply = new XElement("home", new XAttribute("userid", email), Folder(home));
            break;
        case "folderlist":
            var folder = FromId(query["folderid"]);
            reply = new XElement("folderlist", Directory.GetDirectories(folder).Order().Select(Folder), Directory.GetFiles(folder).Order().Select(File));
            break;
        case "downloadfile":
            using (var file = System.IO.File.OpenRead(FromId(query["fileid"])))
            {
                res.ContentType = "application/octet-stream";
                res.ContentLength64 = file.Length;
                file.CopyTo(res.OutputStream);
            }
            return;
        default:
            res.StatusCode = 404;
            return;
    }
    res.ContentType = "text/xml; charset=utf-8";
    res.OutputStream.Write(Encoding.UTF8.GetBytes(reply.ToString()));
}
