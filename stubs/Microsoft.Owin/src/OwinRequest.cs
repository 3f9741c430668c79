// Stand-in for the Microsoft.Owin package (Katana), written for this project: the request side of
// the OWIN environment (owin.Request* and server.* keys).
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;

namespace Microsoft.Owin
{
    public interface IOwinRequest
    {
        IDictionary<string, object> Environment { get; }
        IOwinContext Context { get; }
        string Method { get; set; }
        string Scheme { get; set; }
        bool IsSecure { get; }
        PathString PathBase { get; set; }
        PathString Path { get; set; }
        QueryString QueryString { get; set; }
        IReadableStringCollection Query { get; }
        Uri Uri { get; }
        IHeaderDictionary Headers { get; }
        RequestCookieCollection Cookies { get; }
        Stream Body { get; set; }
        string RemoteIpAddress { get; }
        IPrincipal User { get; set; }
        Task<IFormCollection> ReadFormAsync();
    }

    public class OwinRequest : IOwinRequest
    {
        public OwinRequest(IDictionary<string, object> environment)
        {
            Environment = environment;
        }

        public IDictionary<string, object> Environment { get; private set; }
        public IOwinContext Context { get { return new OwinContext(Environment); } }

        public string Method { get { return Get<string>("owin.RequestMethod"); } set { Environment["owin.RequestMethod"] = value; } }
        public string Scheme { get { return Get<string>("owin.RequestScheme"); } set { Environment["owin.RequestScheme"] = value; } }
        public bool IsSecure { get { return string.Equals(Scheme, "https", StringComparison.OrdinalIgnoreCase); } }
        public PathString PathBase { get { return new PathString(Get<string>("owin.RequestPathBase")); } set { Environment["owin.RequestPathBase"] = value.Value; } }
        public PathString Path { get { return new PathString(Get<string>("owin.RequestPath")); } set { Environment["owin.RequestPath"] = value.Value; } }
        public QueryString QueryString { get { return new QueryString(Get<string>("owin.RequestQueryString")); } set { Environment["owin.RequestQueryString"] = value.Value; } }
        public IReadableStringCollection Query { get { return new ReadableStringCollection(FormParser.Parse(QueryString.Value)); } }
        public IHeaderDictionary Headers { get { return new HeaderDictionary(Get<IDictionary<string, string[]>>("owin.RequestHeaders")); } }
        public Stream Body { get { return Get<Stream>("owin.RequestBody"); } set { Environment["owin.RequestBody"] = value; } }
        public string RemoteIpAddress { get { return Get<string>("server.RemoteIpAddress"); } }
        public IPrincipal User { get { return Get<IPrincipal>("server.User"); } set { Environment["server.User"] = value; } }

        public Uri Uri
        {
            get { return new Uri(Scheme + "://" + Headers["Host"] + PathBase.Value + Path.Value + (QueryString.HasValue ? "?" + QueryString.Value : "")); }
        }

        public RequestCookieCollection Cookies
        {
            get
            {
                var cookies = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var pair in (Headers.Get("Cookie") ?? "").Split(';', ','))
                {
                    int eq = pair.IndexOf('=');
                    string name = eq < 0 ? null : Uri.UnescapeDataString(pair.Substring(0, eq).Trim());
                    if (!string.IsNullOrEmpty(name) && !cookies.ContainsKey(name))
                        cookies.Add(name, Uri.UnescapeDataString(pair.Substring(eq + 1).Trim()));
                }
                return new RequestCookieCollection(cookies);
            }
        }

        // Reads an application/x-www-form-urlencoded body once; the stream is rewound when it can be, so
        // the rest of the pipeline can still read it.
        public Task<IFormCollection> ReadFormAsync()
        {
            var form = Get<IFormCollection>("Microsoft.Owin.Form#collection");
            if (form == null)
            {
                string text = "";
                if (Body != null)
                {
                    long start = Body.CanSeek ? Body.Position : 0;
                    // The body is read synchronously on the calling thread, and the task returned
                    // below is already complete; Katana reads it with ReadToEndAsync instead.
                    text = new StreamReader(Body, Encoding.UTF8, true, 4096, true).ReadToEnd();
                    if (Body.CanSeek)
                        Body.Position = start;
                }
                form = new FormCollection(FormParser.Parse(text));
                Environment["Microsoft.Owin.Form#collection"] = form;
            }
            return Task.FromResult(form);
        }

        T Get<T>(string key)
        {
            object value;
            // As in this stub's OwinContext, a value of the wrong type yields default(T) rather
            // than the InvalidCastException that Katana's cast would throw.
            return Environment.TryGetValue(key, out value) && value is T ? (T)value : default(T);
        }
    }

    static class FormParser
    {
        public static IDictionary<string, string[]> Parse(string text)
        {
            var values = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in (text ?? "").Split('&'))
            {
                if (pair.Length == 0)
                    continue;
                int eq = pair.IndexOf('=');
                string name = Decode(eq < 0 ? pair : pair.Substring(0, eq));
                List<string> list;
                if (!values.TryGetValue(name, out list))
                    values.Add(name, list = new List<string>());
                list.Add(eq < 0 ? "" : Decode(pair.Substring(eq + 1)));
            }
            var result = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in values)
                result.Add(entry.Key, entry.Value.ToArray());
            return result;
        }

        static string Decode(string text)
        {
            return Uri.UnescapeDataString(text.Replace('+', ' '));
        }
    }
}
