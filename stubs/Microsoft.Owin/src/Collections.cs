// Stand-in for the Microsoft.Owin package (Katana), written for this project: the header, query, form
// and cookie collections over the OWIN environment.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Microsoft.Owin
{
    public interface IReadableStringCollection : IEnumerable<KeyValuePair<string, string[]>>
    {
        string this[string key] { get; }
        string Get(string key);
        IList<string> GetValues(string key);
    }

    public class ReadableStringCollection : IReadableStringCollection
    {
        public ReadableStringCollection(IDictionary<string, string[]> store)
        {
            Store = store;
        }

        protected IDictionary<string, string[]> Store { get; private set; }

        public string this[string key] { get { return Get(key); } }

        public string Get(string key)
        {
            var values = GetValues(key);
            return values == null ? null : string.Join(",", values);
        }

        public IList<string> GetValues(string key)
        {
            string[] values;
            return Store.TryGetValue(key, out values) ? values : null;
        }

        public IEnumerator<KeyValuePair<string, string[]>> GetEnumerator() { return Store.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public interface IFormCollection : IReadableStringCollection
    {
    }

    public class FormCollection : ReadableStringCollection, IFormCollection
    {
        public FormCollection(IDictionary<string, string[]> store) : base(store)
        {
        }
    }

    /// <summary>
    /// Katana's interface also has SetValues and the comma-separated get, set and append members,
    /// which this stub lacks.
    /// </summary>
    public interface IHeaderDictionary : IReadableStringCollection, IDictionary<string, string[]>
    {
        new string this[string key] { get; set; }
        void Append(string key, string value);
        void AppendValues(string key, params string[] values);
        void Set(string key, string value);
    }

    public class HeaderDictionary : ReadableStringCollection, IHeaderDictionary
    {
        public HeaderDictionary(IDictionary<string, string[]> store) : base(store)
        {
        }

        public new string this[string key] { get { return Get(key); } set { Set(key, value); } }

        string[] IDictionary<string, string[]>.this[string key] { get { return Store[key]; } set { Store[key] = value; } }

        public void Append(string key, string value)
        {
            AppendValues(key, value);
        }

        public void AppendValues(string key, params string[] values)
        {
            string[] existing;
            Store[key] = Store.TryGetValue(key, out existing) ? existing.Concat(values).ToArray() : values;
        }

        public void Set(string key, string value)
        {
            if (value == null)
                Store.Remove(key);
            else
                Store[key] = new[] { value };
        }

        public ICollection<string> Keys { get { return Store.Keys; } }
        public ICollection<string[]> Values { get { return Store.Values; } }
        public int Count { get { return Store.Count; } }
        public bool IsReadOnly { get { return Store.IsReadOnly; } }
        public bool ContainsKey(string key) { return Store.ContainsKey(key); }
        public void Add(string key, string[] value) { Store.Add(key, value); }
        public bool Remove(string key) { return Store.Remove(key); }
        public bool TryGetValue(string key, out string[] value) { return Store.TryGetValue(key, out value); }
        public void Add(KeyValuePair<string, string[]> item) { Store.Add(item); }
        public void Clear() { Store.Clear(); }
        public bool Contains(KeyValuePair<string, string[]> item) { return Store.Contains(item); }
        public void CopyTo(KeyValuePair<string, string[]>[] array, int arrayIndex) { Store.CopyTo(array, arrayIndex); }
        public bool Remove(KeyValuePair<string, string[]> item) { return Store.Remove(item); }
    }

    public class RequestCookieCollection : IEnumerable<KeyValuePair<string, string>>
    {
        readonly IDictionary<string, string> _store;

        public RequestCookieCollection(IDictionary<string, string> store)
        {
            _store = store;
        }

        public string this[string key] { get { string value; return _store.TryGetValue(key, out value) ? value : null; } }

        public IEnumerator<KeyValuePair<string, string>> GetEnumerator() { return _store.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class CookieOptions
    {
        public CookieOptions()
        {
            Path = "/";
        }

        public string Domain { get; set; }
        public string Path { get; set; }
        public DateTime? Expires { get; set; }
        public bool Secure { get; set; }
        public bool HttpOnly { get; set; }
    }

    // Writes Set-Cookie response headers.
    public class ResponseCookieCollection
    {
        readonly IHeaderDictionary _headers;

        public ResponseCookieCollection(IHeaderDictionary headers)
        {
            _headers = headers;
        }

        public void Append(string key, string value)
        {
            Append(key, value, new CookieOptions());
        }

        public void Append(string key, string value, CookieOptions options)
        {
            string cookie = Uri.EscapeDataString(key) + "=" + Uri.EscapeDataString(value ?? "")
                + (string.IsNullOrEmpty(options.Domain) ? "" : "; domain=" + options.Domain)
                + (string.IsNullOrEmpty(options.Path) ? "" : "; path=" + options.Path)
                + (options.Expires.HasValue ? "; expires=" + options.Expires.Value.ToUniversalTime().ToString("ddd, dd-MMM-yyyy HH:mm:ss", CultureInfo.InvariantCulture) + " GMT" : "")
                + (options.Secure ? "; secure" : "")
                + (options.HttpOnly ? "; HttpOnly" : "");
            _headers.AppendValues("Set-Cookie", cookie);
        }

        public void Delete(string key, CookieOptions options)
        {
            // Katana's Delete first removes the Set-Cookie headers already added for this key,
            // matching domain or path when they are given, and then appends the expired cookie.
            // This stub only appends, so an earlier Set-Cookie for the key stays in the response.
            Append(key, "", new CookieOptions
            {
                Domain = options.Domain,
                Path = options.Path,
                Secure = options.Secure,
                HttpOnly = options.HttpOnly,
                Expires = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)
            });
        }
    }
}
