// Stand-in for the Microsoft.Owin.Host.SystemWeb package (Katana), written for this project: the OWIN
// environment dictionary of one ASP.NET request. The response status, reason phrase and user are read
// from and written to the HttpContext itself, so what ASP.NET sets later is seen too; the user flows
// into HttpContext.User and Thread.CurrentPrincipal. The request headers are a copy, taken again before
// the OnSendingHeaders callbacks; the response headers are HttpResponse's own.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace Microsoft.Owin.Host.SystemWeb
{
    internal sealed class SystemWebEnvironment : IDictionary<string, object>
    {
        const string StatusKey = "owin.ResponseStatusCode", ReasonKey = "owin.ResponseReasonPhrase", UserKey = "server.User";
        static readonly string[] LiveKeys = { StatusKey, ReasonKey, UserKey };

        readonly HttpContext _context;
        readonly Dictionary<string, object> _items = new Dictionary<string, object>(StringComparer.Ordinal);
        readonly List<KeyValuePair<Action<object>, object>> _onSendingHeaders = new List<KeyValuePair<Action<object>, object>>();
        bool _headersSent;

        public SystemWebEnvironment(HttpContext context)
        {
            _context = context;
            var request = context.Request;
            string pathBase = (request.ApplicationPath ?? "/").TrimEnd('/');
            string path = request.Path.StartsWith(pathBase, StringComparison.OrdinalIgnoreCase) ? request.Path.Substring(pathBase.Length) : request.Path;
            // Katana's request headers are a live view over HttpRequest.Headers, so writes to them
            // reach ASP.NET. Here writes stay in this copy, and FireSendingHeaders overwrites the
            // keys that the request still has.
            var headers = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            CopyHeaders(headers);
            // Katana's host runs in IIS's integrated pipeline, where code may add request headers; Mono's
            // are read-only once read, as in the classic pipeline, until this opens them.
            typeof(NameObjectCollectionBase).GetProperty("IsReadOnly", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(request.Headers, false);

            _items["owin.Version"] = "1.0";
            // Katana's host gives a token that is cancelled when the client disconnects. This one
            // is never cancelled.
            _items["owin.CallCancelled"] = CancellationToken.None;
            _items["owin.RequestProtocol"] = request.ServerVariables["SERVER_PROTOCOL"];
            _items["owin.RequestMethod"] = request.HttpMethod;
            _items["owin.RequestScheme"] = request.IsSecureConnection ? "https" : "http";
            _items["owin.RequestPathBase"] = pathBase;
            _items["owin.RequestPath"] = path;
            _items["owin.RequestQueryString"] = request.Url.Query.TrimStart('?');
            _items["owin.RequestHeaders"] = headers;
            _items["owin.RequestBody"] = request.InputStream;
            _items["owin.ResponseHeaders"] = new ResponseHeaders(context.Response);
            _items["owin.ResponseBody"] = context.Response.OutputStream;
            _items["server.RemoteIpAddress"] = request.UserHostAddress;
            _items["server.RemotePort"] = request.ServerVariables["REMOTE_PORT"];
            _items["server.LocalIpAddress"] = request.ServerVariables["LOCAL_ADDR"];
            _items["server.LocalPort"] = request.ServerVariables["SERVER_PORT"];
            _items["server.IsLocal"] = request.IsLocal;
            _items["server.OnSendingHeaders"] = new Action<Action<object>, object>((callback, state) => _onSendingHeaders.Add(new KeyValuePair<Action<object>, object>(callback, state)));
            _items["System.Web.HttpContextBase"] = new HttpContextWrapper(context);
        }

        void CopyHeaders(IDictionary<string, string[]> headers)
        {
            foreach (string key in _context.Request.Headers)
                headers[key] = _context.Request.Headers.GetValues(key);
        }

        // Runs the OnSendingHeaders callbacks once, the last registered first, on the request headers as
        // they are by then (the application may have added some).
        public void FireSendingHeaders()
        {
            if (_headersSent)
                return;
            _headersSent = true;
            CopyHeaders((IDictionary<string, string[]>)_items["owin.RequestHeaders"]);
            for (int i = _onSendingHeaders.Count - 1; i >= 0; i--)
                _onSendingHeaders[i].Key(_onSendingHeaders[i].Value);
        }

        public bool TryGetValue(string key, out object value)
        {
            switch (key)
            {
                case StatusKey: value = _context.Response.StatusCode; return true;
                case ReasonKey: value = _context.Response.StatusDescription; return true;
                case UserKey: value = _context.User; return true;
                default: return _items.TryGetValue(key, out value);
            }
        }

        public object this[string key]
        {
            get
            {
                object value;
                if (!TryGetValue(key, out value))
                    throw new KeyNotFoundException(key);
                return value;
            }
            set
            {
                switch (key)
                {
                    case StatusKey: _context.Response.StatusCode = (int)value; break;
                    case ReasonKey: _context.Response.StatusDescription = (string)value; break;
                    case UserKey:
                        _context.User = (IPrincipal)value;
                        Thread.CurrentPrincipal = (IPrincipal)value;
                        break;
                    default: _items[key] = value; break;
                }
            }
        }

        public ICollection<string> Keys { get { return LiveKeys.Concat(_items.Keys).ToList(); } }
        public ICollection<object> Values { get { return Keys.Select(key => this[key]).ToList(); } }
        public int Count { get { return LiveKeys.Length + _items.Count; } }
        public bool IsReadOnly { get { return false; } }
        public bool ContainsKey(string key) { return LiveKeys.Contains(key) || _items.ContainsKey(key); }
        public bool Remove(string key) { return _items.Remove(key); }
        public void Clear() { _items.Clear(); }
        public bool Contains(KeyValuePair<string, object> item) { object value; return TryGetValue(item.Key, out value) && Equals(value, item.Value); }
        public bool Remove(KeyValuePair<string, object> item) { return Contains(item) && Remove(item.Key); }
        public void CopyTo(KeyValuePair<string, object>[] array, int arrayIndex) { this.ToList().CopyTo(array, arrayIndex); }
        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() { return Keys.Select(key => new KeyValuePair<string, object>(key, this[key])).GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        public void Add(KeyValuePair<string, object> item) { Add(item.Key, item.Value); }

        public void Add(string key, object value)
        {
            if (ContainsKey(key))
                throw new ArgumentException("An item with the same key has already been added: " + key);
            this[key] = value;
        }
    }

    // The OWIN response headers over HttpResponse (Content-Type is HttpResponse.ContentType).
    internal sealed class ResponseHeaders : IDictionary<string, string[]>
    {
        const string ContentType = "Content-Type";
        readonly HttpResponse _response;

        public ResponseHeaders(HttpResponse response)
        {
            _response = response;
        }

        static bool IsContentType(string key)
        {
            return string.Equals(key, ContentType, StringComparison.OrdinalIgnoreCase);
        }

        public bool TryGetValue(string key, out string[] value)
        {
            value = IsContentType(key) ? (string.IsNullOrEmpty(_response.ContentType) ? null : new[] { _response.ContentType }) : _response.Headers.GetValues(key);
            return value != null;
        }

        public string[] this[string key]
        {
            get
            {
                string[] value;
                if (!TryGetValue(key, out value))
                    throw new KeyNotFoundException(key);
                return value;
            }
            set
            {
                if (IsContentType(key))
                {
                    _response.ContentType = value.FirstOrDefault();
                    return;
                }
                _response.Headers.Remove(key);
                foreach (var item in value.Where(item => item != null))
                    _response.AppendHeader(key, item);
            }
        }

        public bool Remove(string key)
        {
            if (IsContentType(key) || _response.Headers[key] == null)
                return false;
            _response.Headers.Remove(key);
            return true;
        }

        public ICollection<string> Keys { get { return _response.Headers.AllKeys.Concat(new[] { ContentType }).ToList(); } }
        public ICollection<string[]> Values { get { return Keys.Select(key => this[key]).ToList(); } }
        public int Count { get { return Keys.Count; } }
        public bool IsReadOnly { get { return false; } }
        public bool ContainsKey(string key) { string[] value; return TryGetValue(key, out value); }
        public void Add(string key, string[] value) { this[key] = value; }
        public void Add(KeyValuePair<string, string[]> item) { this[item.Key] = item.Value; }
        public void Clear() { _response.Headers.Clear(); }
        public bool Contains(KeyValuePair<string, string[]> item) { string[] value; return TryGetValue(item.Key, out value) && value.SequenceEqual(item.Value); }
        public bool Remove(KeyValuePair<string, string[]> item) { return Contains(item) && Remove(item.Key); }
        public void CopyTo(KeyValuePair<string, string[]>[] array, int arrayIndex) { this.ToList().CopyTo(array, arrayIndex); }
        public IEnumerator<KeyValuePair<string, string[]>> GetEnumerator() { return Keys.Select(key => new KeyValuePair<string, string[]>(key, this[key])).GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
